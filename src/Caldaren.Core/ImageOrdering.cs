using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Caldaren.Core;

/// <summary>Orders the images placed on a page by name, capture time, modification
/// time or orientation, with a natural name order as the tie-breaker.</summary>
public static class ImageOrdering
{
    /// <summary>The display name of an ordering.</summary>
    public static string Describe(ImageOrder order) => order switch
    {
        ImageOrder.Name           => "Nimi",
        ImageOrder.Taken          => "Kuvausaika",
        ImageOrder.Modified       => "Muokkausaika",
        ImageOrder.PortraitFirst  => "Pystykuvat ensin",
        ImageOrder.LandscapeFirst => "Vaakakuvat ensin",
        _                         => order.ToString()
    };

    /// <summary>
    /// Each item's info is read once. Descending also reverses the orientation grouping, so
    /// descending PortraitFirst lists landscapes first.
    /// </summary>
    public static List<T> Sort<T>(IEnumerable<T> items, Func<T, ImageSortInfo> info,
        ImageOrder order, bool descending = false)
    {
        var keyed = items.Select(item => (item, info: info(item))).ToList();

        Comparison<(T item, ImageSortInfo info)> compare = order switch
        {
            ImageOrder.Taken => (a, b) => a.info.When.CompareTo(b.info.When),
            ImageOrder.Modified => (a, b) => a.info.Modified.CompareTo(b.info.Modified),
            ImageOrder.PortraitFirst => (a, b) =>
                    a.info.IsPortrait != b.info.IsPortrait
                        ? (a.info.IsPortrait ? -1 : 1)
                        : a.info.When.CompareTo(b.info.When),  // date within each orientation
            ImageOrder.LandscapeFirst => (a, b) =>
                    a.info.IsPortrait != b.info.IsPortrait
                        ? (a.info.IsPortrait ? 1 : -1)
                        : a.info.When.CompareTo(b.info.When),
            _ => static (_, _) => 0
        };

        int sign = descending ? -1 : 1;
        // List.Sort is unstable, so the original index is the last key and keeps equal items in
        // input order.
        var withIndex = keyed
            .Select((x, i) => (x.item, x.info, i)).ToList();          // stable
        withIndex.Sort((a, b) =>
        {
            int r = sign * compare((a.item, a.info), (b.item, b.info));
            if (r != 0) return r;
            // Name order has no primary key, so only there does the name follow the descending
            // flag. Other orders break ties by name ascending.
            int byName = NaturalCompare(a.info.Name, b.info.Name) * (order == ImageOrder.Name ? sign : 1);
            return byName == 0 ? a.i.CompareTo(b.i) : byName;
        });
        return withIndex.Select(x => x.item).ToList();
    }

    /// <summary>Alphabetical by number, so "IMG_2" comes before "IMG_10" (ordinal
    /// compares characters). Digit runs compare as numbers, leading zeros aside.
    /// Other characters compare one at a time in the current culture, ignoring case.</summary>
    public static int NaturalCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int i0 = i, j0 = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Digit runs are compared as strings rather than parsed, so runs too long for an
                // int still work.
                string x = a[i0..i].TrimStart('0'), y = b[j0..j].TrimStart('0');
                // Once leading zeros are trimmed, the longer run is the larger number. For equal
                // lengths, ordinal order matches numeric order.
                if (x.Length != y.Length) return x.Length.CompareTo(y.Length);
                int numbers = string.CompareOrdinal(x, y);
                if (numbers != 0) return numbers;
            }
            else
            {
                int letters = CultureInfo.CurrentCulture.CompareInfo.Compare(
                    a, i, 1, b, j, 1, CompareOptions.IgnoreCase);
                if (letters != 0) return letters;
                i++; j++;
            }
        }
        // If one name runs out first, the shorter remainder sorts first, e.g. "IMG" before
        // "IMG_1". Names differing only in leading zeros compare equal.
        return (a.Length - i).CompareTo(b.Length - j);  // a prefix sorts first
    }
}
