using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Caldaren.Core;

/// <summary>Parses a list of 1-based pages like <c>1-3, 5, 8-</c> into sorted 0-based
/// page indices. Returns <c>null</c> for an empty text, when there are no pages, and
/// for anything that doesn't parse or points outside the pages.</summary>
public static class PageRange
{
    public static List<int>? Parse(string? text, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(text) || pageCount <= 0) return null;

        var pages = new SortedSet<int>();
        // Space is a separator too, so "1 - 3" splits around a lone hyphen and fails.
        foreach (string part in text.Split(new[] { ',', ';', ' ' },
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split('-', System.StringSplitOptions.TrimEntries);
            if (bounds.Length is < 1 or > 2) return null;
            // NumberStyles.None rejects signs and whitespace. An empty start such as "-3" fails
            // here.
            if (!int.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out int first))
                return null;
            int last = first;
            if (bounds.Length == 2)
            {
                if (bounds[1].Length == 0) last = pageCount;   // "5-" runs to the end
                else if (!int.TryParse(bounds[1], NumberStyles.None,
                             CultureInfo.InvariantCulture, out last)) return null;
            }
            // One bad part rejects the whole text.
            if (first < 1 || last < first || last > pageCount) return null;
            // The set drops repeats, so "1-3, 2" gives 0, 1, 2.
            for (int p = first; p <= last; p++) pages.Add(p - 1);
        }
        return pages.Count == 0 ? null : pages.ToList();
    }
}
