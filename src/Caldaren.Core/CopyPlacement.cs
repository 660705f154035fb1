using System.Linq;

namespace Caldaren.Core;

/// <summary>Where a copy of a panel goes: spots aligned with the area's and the other
/// frames' edges, or a gap away from them, skipping spots that leave the area or
/// overlap something already placed. Returns the free spot nearest the source, or
/// null when there's no room.</summary>
public static class CopyPlacement
{
    /// <summary>
    /// Touching edges, and overlaps under 0.05 mm, don't count.
    /// </summary>
    private static bool Overlaps(RectMm a, RectMm b, double tolerance = 0.05) =>
        a.X < b.Right - tolerance && b.X < a.Right - tolerance &&
        a.Y < b.Bottom - tolerance && b.Y < a.Bottom - tolerance;

    public static RectMm? FindFreeSpot(RectMm source, System.Collections.Generic.IReadOnlyList<RectMm> occupied,
        RectMm area, double gap)
    {
        double width = source.Width, height = source.Height;
        var xs = new System.Collections.Generic.List<double> { source.X, area.X, area.Right - width };
        var ys = new System.Collections.Generic.List<double> { source.Y, area.Y, area.Bottom - height };
        foreach (var o in occupied)
        {
            // aligned to the other frame's edges, and kept a gap away from them
            xs.AddRange([o.X, o.Right + gap, o.X - gap - width]);
            ys.AddRange([o.Y, o.Bottom + gap, o.Y - gap - height]);
        }

        // Every x pairs with every y, so n frames give (3 + 3n)² candidates, each checked against
        // all n.
        return xs.SelectMany(x => ys, (x, y) => new { X = x, Y = y })
            .Select(p => new { p.X, p.Y, Spot = new RectMm(p.X, p.Y, width, height) })
            .Where(p => area.Contains(p.Spot, 0.05) && !occupied.Any(o => Overlaps(p.Spot, o)))
            .OrderBy(p => System.Math.Round(
                System.Math.Pow(p.X - source.X, 2) + System.Math.Pow(p.Y - source.Y, 2), 3))
            .ThenBy(p => p.Y < source.Y)            // prefer staying below…
            .ThenBy(p => p.X < source.X)            // …then to the right
            .Select(p => (RectMm?)p.Spot)
            .FirstOrDefault();
    }
}
