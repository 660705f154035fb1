namespace Caldaren.Core;

/// <summary>
/// Which part of the source image ends up in the output: a normalized rectangle of the ORIENTED
/// bitmap (EXIF/rotation already applied). Normalized so one crop value applies at every render
/// resolution and can be stored next to the matting record as plain doubles.
/// </summary>
public sealed record ImageCrop(
    double Left = 0,
    double Top = 0,
    double Right = 1,
    double Bottom = 1)
{
    public static ImageCrop Full { get; } = new();

    public double Width => Right - Left;
    public double Height => Bottom - Top;
    public bool IsFull => Left <= 0 && Top <= 0 && Right >= 1 && Bottom >= 1;

    /// <summary>Minimum fraction of either dimension; avoids a zero-area crop.</summary>
    public const double MinFraction = 0.02;

    /// <summary>Finite, ordered, at least MinFraction on each axis, inside 0...1. Bad input falls back to the whole image.</summary>
    public ImageCrop Sanitized()
    {
        double left = Clean(Left, 0), top = Clean(Top, 0);
        double right = Clean(Right, 1), bottom = Clean(Bottom, 1);
        // A reversed or too narrow axis is reset to the whole span rather than widened, so a bad
        // value drops the crop on that axis.
        if (right - left < MinFraction) { left = 0; right = 1; }
        if (bottom - top < MinFraction) { top = 0; bottom = 1; }
        var crop = new ImageCrop(left, top, right, bottom);
        return crop.IsFull ? Full : crop;
    }

    internal static double Clean(double v, double fallback) =>
        double.IsFinite(v) ? Math.Clamp(v, 0, 1) : fallback;

    /// <summary>
    /// The rect after the image is turned by 0..3 clockwise quarter turns; for one
    /// turn the left edge becomes the top, the top the right, and so on.
    /// Normalized rects are exact under pure turns.
    /// </summary>
    public ImageCrop ToOriented(int quarterTurns) => ((quarterTurns % 4 + 4) % 4) switch
    {
        1 => new(1 - Bottom, Left, 1 - Top, Right),
        2 => new(1 - Right, 1 - Bottom, 1 - Left, 1 - Top),
        3 => new(Top, 1 - Right, Bottom, 1 - Left),
        _ => this
    };

    /// <summary>Exact inverse: oriented picker coordinates back to un-oriented source.</summary>
    public ImageCrop FromOriented(int quarterTurns) => ToOriented(4 - (quarterTurns % 4 + 4) % 4);

    /// <summary>
    /// Source-pixel (x, y, width, height) of this rect on an image of the given
    /// pixel size, clamped to its bounds and at least one pixel wide/tall.
    /// Rounding is to the nearest pixel.
    /// </summary>
    public (int X, int Y, int Width, int Height) ToPixels(int pixelWidth, int pixelHeight)
    {
        // x and y stay at least one pixel inside the edge, so width and height can always be 1 or
        // more. Example: Left 0.5 and Right 0.5004 on 1000 px give x 500 and width 1.
        int x = Math.Clamp((int)Math.Round(Left * pixelWidth), 0, Math.Max(0, pixelWidth - 1));
        int y = Math.Clamp((int)Math.Round(Top * pixelHeight), 0, Math.Max(0, pixelHeight - 1));
        int w = Math.Clamp((int)Math.Round(Right * pixelWidth) - x, 1, pixelWidth - x);
        int h = Math.Clamp((int)Math.Round(Bottom * pixelHeight) - y, 1, pixelHeight - y);
        return (x, y, w, h);
    }
}
