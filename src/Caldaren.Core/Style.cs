namespace Caldaren.Core;

/// <summary>An outline drawn around the glyphs (Illustrator/Photoshop-style).</summary>
public sealed record TextOutline(uint Color, double Width, bool Metal = false);

/// <summary>An outer glow around the glyphs.</summary>
public sealed record TextGlow
{
    /// <summary>
    /// Off by default, so the colour, size and strength below have no effect until this is set.
    /// </summary>
    public bool Enabled { get; init; }
    public uint Color { get; init; } = 0xFFFFE066u;
    /// <summary>Fraction of the text height.</summary>
    public double Size { get; init; } = 0.10;
    public double Strength { get; init; } = 0.9;
}

/// <summary>Sparkle marks scattered inside the text (blur sparkles, cross glints and
/// four-pointed stars among them).</summary>
public sealed record TextSparkles
{
    /// <summary>
    /// Off by default; count, size, colour and seed only matter once sparkles are enabled.
    /// </summary>
    public bool Enabled { get; init; }
    public int Count { get; init; } = 14;
    /// <summary>Fraction of the text height – the largest glint.</summary>
    public double Size { get; init; } = 0.17;
    public uint Color { get; init; } = 0xFFFFFFFFu;
    /// <summary>Placement seed; change only for another constellation.</summary>
    public int Seed { get; init; } = 1;

}

/// <summary>What is drawn behind the text – a solid colour or a glass plate.</summary>
public sealed record TextBackdrop
{
    public BackdropMode Mode { get; init; }
    public double Strength { get; init; } = 0.8;
    /// <summary>Fraction of the text height – the size of the blur/refraction kernel.</summary>
    public double Blur { get; init; } = 0.01;
    /// <summary>Fraction of the text height that bends what shows through the glyphs.</summary>
    public double Refraction { get; init; } = 0.08;
}

/// <summary>The complete per-render look of the text.</summary>
public sealed record TextStyle
{
    /// <summary>
    /// An empty list rather than null, so a default style draws no outline and callers can
    /// enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<TextOutline> Outlines { get; init; } = Array.Empty<TextOutline>();
    /// <summary>
    /// Every effect starts from its own defaults, so a new style always has each part present; glow
    /// and sparkles stay off until enabled.
    /// </summary>
    public TextGlow Glow { get; init; } = new();
    public TextSparkles Sparkles { get; init; } = new();
    public TextBackdrop Backdrop { get; init; } = new();
    public TextFill Fill { get; init; } = new();
    public TextShadow Shadow { get; init; } = new();
    public TextBevel Bevel { get; init; } = new();
    public double Opacity { get; init; } = 1.0;
    public double FillOpacity { get; init; } = 1.0;

    /// <summary>Effect fractions are height-relative and scale with the rendered height; the shadow's distance
    /// and blur don't, so they're multiplied by the factor – used when previewing small images.</summary>
    public TextStyle Scaled(double factor)
        => this with { Shadow = Shadow with { DistanceMm = Shadow.DistanceMm * factor, BlurMm = Shadow.BlurMm * factor } };

}
