namespace Caldaren.Core;

/// <summary>
/// Everything the dialog's "Image" box adjusts, in one immutable value.
/// </summary>
public sealed record ImageLook
{
    /// <summary>The ceiling the size dial shows for the corners.</summary>
    public const double MaxCornerMm = 60;
    /// <summary>How thick the border dial reaches.</summary>
    public const double MaxBorderMm = 10;
    public double Brightness { get; init; }  // -1..1
    public double Contrast { get; init; }    // -0.9..0.9
    public double Saturation { get; init; } = 1.0;
    public bool Sepia { get; init; }
    public bool Negative { get; init; }
    /// <summary>The corner radius the 'Corners' dial asked for (mm of print).</summary>
    public double CornerMm { get; init; }
    /// <summary>Width (mm of print) of the border around the photo.</summary>
    public double BorderMm { get; init; }
    /// <summary>Colour of the border; white by default.</summary>
    public uint BorderColor { get; init; } = 0xFFFFFFFF;
    public const double MaxMatMm = 30;
    public const double MaxShadowMm = 12;
    /// <summary>The top margin of the mat (mm of print).</summary>
    public double MatMm { get; init; }
    /// <summary>The bottom margin of the mat (mm of print) — a Polaroid's chin.</summary>
    public double MatBottomMm { get; init; }
    public uint MatColor { get; init; } = 0xFFFFFFFF;
    /// <summary>Width (mm of print) of the drop shadow.</summary>
    public double ShadowMm { get; init; }
    public const double MaxSharpen = 1;
    /// <summary>Whether there is a mat at all (either margin non-zero).</summary>
    public bool HasMat => MatMm > 0 || MatBottomMm > 0;

    /// <summary>A white Polaroid-style mat with a bigger chin at the bottom and a drop shadow; no corners or border.</summary>
    public ImageLook AsPolaroid() => this with
    {
        MatMm = 4, MatBottomMm = 10, MatColor = 0xFFFFFFFF, ShadowMm = 3, CornerMm = 0, BorderMm = 0,
    };

    public double Sharpen { get; init; }     // 0..1
    public bool RedEye { get; init; }

    /// <summary>Whether the pixel step has anything of this look to do (a default look keeps the normal path untouched).</summary>
    public bool ChangesPixels => Brightness != 0 || Contrast != 0 || Saturation != 1.0 || Sepia || Negative
        || Sharpen > 0 || RedEye || Style != ArtStyle.None || !Advanced.IsNeutral;
    public bool IsDefault => this == new ImageLook();

    /// <summary>
    /// Style parameters count only when a style is chosen, so moving them under None keeps the
    /// cache key.
    /// </summary>
    public PixelAdjustKey PixelKey => new(Brightness, Contrast, Saturation, Sepia, Negative,
        Sharpen, RedEye, Advanced, Style,
        Style == ArtStyle.None ? 0 : StyleSize, Style == ArtStyle.None ? 0 : StyleAmount, Style == ArtStyle.None ? 0 : StyleLevels);

    public ImageLook WithoutColorAdjustments() => this with
    {
        Brightness = 0, Contrast = 0, Saturation = 1, Sepia = false, Negative = false,
        Sharpen = 0, RedEye = false, Advanced = new AdvancedLook(), Style = ArtStyle.None,
        StyleSize = 0.5, StyleAmount = 1, StyleLevels = 8,
    };

    /// <summary>
    /// Null Advanced becomes a neutral default, undefined styles become None, and StyleLevels is
    /// held to 2..16.
    /// </summary>
    public ImageLook Sanitized() => this with
    {
        Brightness = Clean(Brightness, -1, 1, 0), Contrast = Clean(Contrast, -0.9, 0.9, 0),
        Saturation = Clean(Saturation, 0, 2, 1), CornerMm = Clean(CornerMm, 0, MaxCornerMm, 0),
        BorderMm = Clean(BorderMm, 0, MaxBorderMm, 0), MatMm = Clean(MatMm, 0, MaxMatMm, 0),
        MatBottomMm = Clean(MatBottomMm, 0, MaxMatMm, 0), ShadowMm = Clean(ShadowMm, 0, MaxShadowMm, 0),
        Sharpen = Clean(Sharpen, 0, MaxSharpen, 0), Advanced = (Advanced ?? new AdvancedLook()).Sanitized(),
        Style = Enum.IsDefined(Style) ? Style : ArtStyle.None,
        StyleSize = Clean(StyleSize, 0, 1, 0.5), StyleAmount = Clean(StyleAmount, 0, 1, 1),
        StyleLevels = Math.Clamp(StyleLevels, 2, ArtStyles.MaxLevels),
    };

    /// <summary>Clamps a value into range; a non-finite value falls back to the default.</summary>
    internal static double Clean(double value, double min, double max, double fallback)
    {
        // Math.Clamp passes NaN straight through, so non-finite input takes the fallback instead
        // of being clamped.
        if (!double.IsFinite(value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    public AdvancedLook Advanced { get; init; } = new();
    public ArtStyle Style { get; init; }
    public double StyleSize { get; init; } = .5;
    public double StyleAmount { get; init; } = 1;
    public int StyleLevels { get; init; } = 8;
}

/// <summary>Only what changes pixels belongs here. Changing an unrelated geometry or metadata property
/// must not invalidate a pixel-adjustment cache.</summary>
public readonly record struct PixelAdjustKey(
    double Brightness, double Contrast, double Saturation, bool Sepia, bool Negative,
    double Sharpen, bool RedEye, AdvancedLook Advanced, ArtStyle Style, double StyleSize,
    double StyleAmount, int StyleLevels);

/// <summary>Pixel-side application of the image's own <see cref="ImageLook"/> on BGRA32 pixels.</summary>
public static class ImageAdjust
{
    /// <summary>In place, BGRA32 + width (for the eye heuristic); a no-op when nothing is chosen.</summary>
    public static void Apply(byte[] bgra, ImageLook look, int width = 0)
    {
        if (!look.ChangesPixels) return;
        // A width of 0 means the geometry is unknown. The steps that need neighbours or position
        // are skipped, while the per-pixel steps still run.
        int height = width > 0 ? bgra.Length / 4 / width : 0;
        // Runs before the tone and colour steps, so it sees the unadjusted pixels.
        if (look.RedEye && width > 0) RedEyeFix.Apply(bgra, width, height);
        AdvancedAdjust.ApplyTones(bgra, look.Advanced);
        ApplyColors(bgra, look);
        if (look.Style != ArtStyle.None && width > 0) ArtStyles.Apply(bgra, width, height, look);
        if (width > 0) AdvancedAdjust.ApplyVignette(bgra, look.Advanced.Vignette, width, height);
        if (look.Sharpen > 0 && width > 0) Sharpening.Apply(bgra, width, height, look.Sharpen);
        AdvancedAdjust.ApplyGrain(bgra, look.Advanced.Grain);
    }

    private static void ApplyColors(byte[] bgra, ImageLook look)
    {
        // With these values the table is the identity, so the whole pass is skipped.
        if (look.Brightness == 0 && look.Contrast == 0 && look.Saturation == 1 && !look.Sepia && !look.Negative) return;
        var table = new byte[256];
        // Maps contrast to a slope through mid-grey: 0 gives tan(45°) = 1 (unchanged), 0.9 gives
        // about 12.7 and -0.9 about 0.08. The clamp keeps the angle below 90°, where the tangent
        // blows up.
        double t = Math.Tan((Math.Clamp(look.Contrast, -.9, .9) + 1) * Math.PI / 4);
        for (int v = 0; v < 256; v++)
        {
            // Pivots on 0.5 so mid-grey stays put under contrast; brightness 1 adds half the
            // range. For example, v = 255, t = 1, brightness 0.5 gives 1.25, which is clamped to
            // 1.
            double x = (v / 255.0 - .5) * t + .5 + look.Brightness * .5;
            table[v] = (byte)Math.Round(Math.Clamp(x, 0, 1) * 255);
        }
        // Inverts after brightness and contrast, so the negative is of the adjusted tone.
        if (look.Negative) for (int v = 0; v < 256; v++) table[v] = (byte)(255 - table[v]);
        double saturation = Math.Clamp(look.Saturation, 0, 2);
        bool sepia = look.Sepia;
        bool colors = look.Saturation != 1 || sepia;
        const int BlockPixels = 4096;
        // Ceiling division. For example, 10,000 pixels give 3 blocks, and the last one is cut
        // short by the limit.
        int blocks = (int)(((long)bgra.Length / 4 + BlockPixels - 1) / BlockPixels);
        Parallel.For(0, blocks, block =>
        {
            int limit = Math.Min(bgra.Length, (block + 1) * BlockPixels * 4);
            // A trailing partial pixel (length not a multiple of 4) is never touched.
            for (int i = block * BlockPixels * 4; i + 3 < limit; i += 4)
            {
                // Alpha at i + 3 is left as it is.
                double b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
                if (colors)
                {
                    // Saturation 0 gives pure luma grey; 2 doubles each channel's distance from
                    // it.
                    double l = .299 * r + .587 * g + .114 * b;
                    r = l + (r - l) * saturation; g = l + (g - l) * saturation; b = l + (b - l) * saturation;
                    if (sepia)
                    {
                        double nr = .393 * r + .769 * g + .189 * b, ng = .349 * r + .686 * g + .168 * b, nb = .272 * r + .534 * g + .131 * b;
                        r = nr; g = ng; b = nb;
                    }
                }
                // Saturation above 1 and the sepia matrix can push channels outside 0..255, hence
                // the round and clamp before indexing. The tone table runs after the colour
                // mixing.
                bgra[i] = table[(int)Math.Clamp(Math.Round(b), 0, 255)];
                bgra[i + 1] = table[(int)Math.Clamp(Math.Round(g), 0, 255)];
                bgra[i + 2] = table[(int)Math.Clamp(Math.Round(r), 0, 255)];
            }
        });
    }
}
