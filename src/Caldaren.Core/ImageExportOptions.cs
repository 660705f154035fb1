namespace Caldaren.Core;

/// <summary>
/// How a picture leaves the program: which format, at what resolution, with which
/// compression.
/// </summary>
public sealed record ImageExportOptions(
    ExportFormat Format = ExportFormat.Jpeg,
    int Dpi = 300,
    int JpegQuality = 90,
    bool Transparent = false,
    bool AllPages = false)
{
    /// <summary>The resolutions offered for selection.</summary>
    public static readonly int[] DpiChoices = { 72, 96, 150, 200, 300, 450, 600 };

    /// <summary>Lowest accepted resolution.</summary>
    public const int MinDpi = 36;

    /// <summary>Highest accepted resolution.</summary>
    public const int MaxDpi = 1200;

    /// <summary>
    /// The largest exported image, 120 million pixels (see <see cref="Fits"/> and
    /// <see cref="MaxDpiFor"/>).
    /// </summary>
    public const long MaxPixels = 120_000_000;

    /// <summary>True for the formats that can carry an alpha channel.</summary>
    public bool SupportsTransparency => Format is ExportFormat.Png or ExportFormat.Tiff;

    /// <summary>
    /// The alpha actually in effect: the flag never forces a format that cannot hold
    /// it, so a "transparent" setting followed by a format switch exports flat.
    /// </summary>
    public bool EffectiveTransparent => Transparent && SupportsTransparency;

    /// <summary>The file extension for this format, with the dot (".tif", not ".tiff").</summary>
    public string Extension => Format switch
    {
        ExportFormat.Jpeg => ".jpg",
        ExportFormat.Png => ".png",
        ExportFormat.Tiff => ".tif",
        _ => ".bmp",
    };

    /// <summary>The format name as printed in dialogs and notes.</summary>
    public string FormatName => Format switch
    {
        ExportFormat.Jpeg => "JPEG",
        ExportFormat.Png => "PNG",
        ExportFormat.Tiff => "TIFF",
        _ => "BMP",
    };

    /// <summary>The save dialog's filter string.</summary>
    public string FileFilter => Format switch
    {
        ExportFormat.Jpeg => "JPEG-kuva|*.jpg;*.jpeg",
        ExportFormat.Png => "PNG-kuva|*.png",
        ExportFormat.Tiff => "TIFF-kuva|*.tif;*.tiff",
        _ => "BMP-kuva|*.bmp",
    };

    /// <summary>
    /// These options with resolution coerced into [<see cref="MinDpi"/>, <see cref="MaxDpi"/>]
    /// and JPEG quality into [1, 100]. Values inside both ranges pass through unchanged,
    /// so this is idempotent.
    /// </summary>
    public ImageExportOptions Sanitized() => this with
    {
        Dpi = Math.Clamp(Dpi, MinDpi, MaxDpi),
        JpegQuality = Math.Clamp(JpegQuality, 1, 100),
    };

    /// <summary>The pixel size of a <paramref name="widthMm"/> × <paramref name="heightMm"/> page at this resolution.</summary>
    public (int Width, int Height) PixelSize(double widthMm, double heightMm)
        => PixelSize(widthMm, heightMm, Dpi);

    /// <summary>
    /// The pixel size of a <paramref name="widthMm"/> × <paramref name="heightMm"/> page at
    /// <paramref name="dpi"/>, so a trial resolution can be checked without rebuilding
    /// the options.
    /// </summary>
    public static (int Width, int Height) PixelSize(double widthMm, double heightMm, int dpi)
        => ((int)Math.Round(widthMm / 25.4 * dpi), (int)Math.Round(heightMm / 25.4 * dpi));

    /// <summary>
    /// True when the bitmap has a positive size and fits the <see cref="MaxPixels"/> ceiling.
    /// </summary>
    public bool Fits(double widthMm, double heightMm)
    {
        // For A4 at 300 DPI this gives 2480 × 3508 pixels (210 / 25.4 × 300 = 2480.3, 297 / 25.4 ×
        // 300 = 3507.9), which is 8,699,840 pixels.
        var (w, h) = PixelSize(widthMm, heightMm);
        // The product is taken in long because two int sides such as 50,000 × 50,000 would
        // overflow int. A zero or negative side counts as not fitting.
        return w > 0 && h > 0 && (long)w * h <= MaxPixels;
    }

    /// <summary>The highest resolution, capped at <see cref="MaxDpi"/>, that still fits <see cref="MaxPixels"/> for this page.</summary>
    public static int MaxDpiFor(double widthMm, double heightMm)
    {
        // Pixels equal the area in square inches times DPI squared, so the limit is the square
        // root of MaxPixels / area. A4 is 96.67 sq in, giving 1114; A3 gives 787.
        double areaIn = widthMm / 25.4 * (heightMm / 25.4);
        // A zero or negative area returns MaxDpi instead of dividing by zero.
        return areaIn <= 0 ? MaxDpi : (int)Math.Min(MaxDpi, Math.Floor(Math.Sqrt(MaxPixels / areaIn)));
    }

    /// <summary>
    /// The file a numbered page goes to: the chosen path itself for a single page,
    /// otherwise "plan-1.jpg", "plan-2.jpg" and so on. The counter is zero-padded to the
    /// width of the page count so the files sort in page order ("plan-01" … "plan-12"),
    /// and it goes before the extension.
    /// </summary>
    public static string PathFor(string chosenPath, int index, int count)
    {
        // A count of zero or less is also treated as a single page.
        if (count <= 1)
        {
            return chosenPath;
        }

        // GetDirectoryName can give null, for example for a root path. With "" in its place,
        // Combine returns the bare file name.
        string dir = Path.GetDirectoryName(chosenPath) ?? "";
        string stem = Path.GetFileNameWithoutExtension(chosenPath);
        // The pad width is the digit count of the page count: 12 pages give 2 digits, while 9
        // pages give no padding.
        int width = count.ToString().Length;
        // index is zero-based. For "plan.jpg" with index 2 and count 12 the file is "plan-03.jpg".
        return Path.Combine(dir, $"{stem}-{(index + 1).ToString().PadLeft(width, '0')}" + Path.GetExtension(chosenPath));
    }
}
