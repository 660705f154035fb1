using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldaren.Core;

public sealed record TextSpan(int Start, int Length, CharFormat Format);

public sealed record ParagraphFormat(TextAlign? Align = null, ListKind List = ListKind.None)
{
    public static readonly ParagraphFormat Default = new(null, ListKind.None);
}

/// <summary>Marker glyph shown before a list item.</summary>
public static class ListMarkers
{
    /// <summary>
    /// Only Number and Letter use the item number. Any kind without a case here, None included,
    /// gets an empty marker.
    /// </summary>
    public static string Marker(ListKind kind, int number) => kind switch
    {
        ListKind.Bullet => "\u2022", ListKind.Dash => "\u2013", ListKind.Check => "\u2713",
        ListKind.Arrow => "\u27A4", ListKind.Number => $"{number}.", ListKind.Letter => Letters(number) + ".", _ => "",
    };

    static string Letters(int number)
    {
        string s = "";
        // Bijective base 26 with no zero digit: 1 gives "a", 26 gives "z", 27 gives "aa", 28 gives
        // "ab". A number of zero or below is treated as 1, so it always yields at least "a".
        for (int n = Math.Max(1, number); n > 0; n = (n - 1) / 26) s = (char)('a' + (n - 1) % 26) + s;
        return s;
    }

    /// <summary>Per-item numbers for consecutive runs of the same kind (1,2,3…); restarts when the kind changes.</summary>
    public static int[] Numbers(IReadOnlyList<ListKind> kinds)
    {
        int[] n = new int[kinds.Count];
        // An empty list gives an empty array. Runs of None are counted like any other kind, and a
        // different kind in between restarts the count at 1.
        for (int i = 0; i < kinds.Count; i++)
            n[i] = i > 0 && kinds[i] == kinds[i - 1] ? n[i - 1] + 1 : 1;
        return n;
    }
}

/// <summary>One colour-stop on a gradient bar (0..1 across the fill).</summary>
public sealed record GradientPoint(double Position, uint Color);

/// <summary>How a glyph's interior is painted.</summary>
public sealed record TextFill
{
    public FillKind Kind { get; init; }
    public uint Color { get; init; } = 0xFF000000u;
    /// <summary>
    /// Two stops at the ends by default. Evenly builds a replacement with matching positions.
    /// </summary>
    public IReadOnlyList<GradientPoint>? Stops { get; init; } = [new(0, 0xFF1F6FEBu), new(1, 0xFFB5179Eu)];
    public double Angle { get; init; } = 90;
    public string? ImagePath { get; init; }
    public double ImageScale { get; init; } = 1;
    public double ImageX { get; init; }
    public double ImageY { get; init; }
    public double ImageRotation { get; init; }
    public bool Mirror { get; init; } = true;
    public double Grain { get; init; } = 0.03;

    /// <summary>Spreads the colours evenly from 0 to 1.</summary>
    public static IReadOnlyList<GradientPoint> Evenly(IReadOnlyList<uint> colors) =>
        colors.Select((c, i) => new GradientPoint(colors.Count == 1 ? 0 : (double)i / (colors.Count - 1), c)).ToList();
}

/// <summary>Drop shadow behind a glyph's fill.</summary>
public sealed record TextShadow
{
    public bool Enabled { get; init; }
    public double Angle { get; init; } = 45;
    public double DistanceMm { get; init; } = 1.5;
    public uint Color { get; init; } = 0xFF000000u;
    public double Opacity { get; init; } = 0.5;
    public double BlurMm { get; init; } = 1.0;
}

/// <summary>Raised/recessed edge lit from <see cref="LightAngle"/>, with an edge tone.</summary>
public sealed record TextBevel
{
    public bool Enabled { get; init; }
    public double Width { get; init; } = 0.05;
    public double Gloss { get; init; } = 0.7;
    public double LightAngle { get; init; } = 235;
    public uint EdgeColor { get; init; } = 0xFF000000u;
    public double Edge { get; init; }
}
