namespace Caldaren.Core;

/// <summary>
/// A rectangle in millimetres on the page: origin is the page's top-left corner and Y
/// grows downward, as the sheet is drawn. Keeping the same convention lets these boxes be
/// compared against page boxes without any coordinate juggling at the call site.
/// </summary>
public readonly record struct RectMm(double X, double Y, double Width, double Height)
{
    /// <summary>Right edge (X + Width).</summary>
    public double Right => X + Width;

    /// <summary>Bottom edge (Y + Height, because Y grows downward).</summary>
    public double Bottom => Y + Height;

    /// <summary>Horizontal center (X + Width / 2).</summary>
    public double CenterX => X + Width / 2;

    /// <summary>Vertical center (Y + Height / 2).</summary>
    public double CenterY => Y + Height / 2;

    /// <summary>True when <paramref name="other"/> lies inside this rectangle, edges inclusive.</summary>
    /// <param name="tolerance">Extra slack in millimetres so float error does not count as spilling out.</param>
    public bool Contains(RectMm other, double tolerance = 0.05)
        => other.X >= X - tolerance
        && other.Y >= Y - tolerance
        && other.Right <= Right + tolerance
        && other.Bottom <= Bottom + tolerance;

    /// <summary>True when the point (<paramref name="x"/>, <paramref name="y"/>) is on or inside this rectangle.</summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;

    /// <summary>This rectangle moved by the given offset, size unchanged.</summary>
    public RectMm Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>
    /// The same box on a page turned 180 degrees: the corner that was bottom left is now
    /// top right.
    /// </summary>
    public RectMm Rotate180(double pageWidth, double pageHeight)
        => new(X: pageWidth - Right, Y: pageHeight - Bottom, Width, Height);

    /// <summary>Smallest rectangle spanning every given rectangle, or an empty rectangle when the sequence is empty.</summary>
    public static RectMm Union(System.Collections.Generic.IEnumerable<RectMm> rects)
    {
        // Materialised once because Min and Max below walk the list four times, and a lazy
        // sequence would otherwise be enumerated that many times.
        var list = rects.ToList();
        if (list.Count == 0)
        {
            // An empty input gives (0, 0, 0, 0), which a caller cannot tell apart from a real
            // zero-size box at the origin.
            return default;
        }

        // Size is measured from the lowest corner to the furthest edges. For example, (0, 0, 10,
        // 10) and (20, 5, 5, 5) give (0, 0, 25, 10).
        double x = list.Min(r => r.X);
        double y = list.Min(r => r.Y);
        return new RectMm(x, y, list.Max(r => r.Right) - x, list.Max(r => r.Bottom) - y);
    }
}
