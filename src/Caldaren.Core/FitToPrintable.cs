using System.Linq;

namespace Caldaren.Core;

/// <summary>Uniform scale + translate that fits a group of layout frames inside a
/// printable/safe area — never enlarging, and centering the group where it has room.</summary>
public static class FitToPrintable
{
    /// <summary>Returns (scale, offsetX, offsetY) to apply to every frame, or (1, 0, 0) when all frames
    /// already fit inside the printable area.</summary>
    public static (double scale, double offsetX, double offsetY) Compute(
        System.Collections.Generic.IEnumerable<RectMm> frames, RectMm printable)
    {
        var bounds = RectMm.Union(frames);
        if (bounds.Width <= 0 || bounds.Height <= 0 || printable.Width <= 0 || printable.Height <= 0)
            return (1, 0, 0);

        // The 0.05 mm slack stops frames that touch the edge from being rescaled by rounding.
        if (printable.Contains(bounds, 0.05))
            return (1, 0, 0);

        // Capped at 1, so a group smaller than the area is only moved, never enlarged.
        double scale = System.Math.Min(1, System.Math.Min(printable.Width / bounds.Width, printable.Height / bounds.Height));
        double w = bounds.Width * scale, h = bounds.Height * scale;
        // The group's centre stays where it was, pushed inside the area. The Max keeps Clamp's
        // upper bound from falling below its lower bound, which would throw.
        double x = System.Math.Clamp(bounds.CenterX - w / 2,
            printable.X, System.Math.Max(printable.X, printable.Right - w));
        double y = System.Math.Clamp(bounds.CenterY - h / 2,
            printable.Y, System.Math.Max(printable.Y, printable.Bottom - h));
        return (scale, x - bounds.X * scale, y - bounds.Y * scale);
    }

    public static RectMm Apply(RectMm r, (double scale, double offsetX, double offsetY) t) =>
        new(r.X * t.scale + t.offsetX, r.Y * t.scale + t.offsetY,
            r.Width * t.scale, r.Height * t.scale);
}
