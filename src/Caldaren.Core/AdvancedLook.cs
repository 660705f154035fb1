namespace Caldaren.Core;

/// <summary>Käyrän piste; X on lähtösävy ja Y tulossävy, kumpikin 0–1.</summary>
public readonly record struct CurvePoint(double X, double Y);

/// <summary>
/// Sävykäyrä pisteineen. Oletus on suora viiva, joka ei muuta mitään. Kaksi käyrää ovat samat,
/// kun niiden pisteet ovat samat, koska käyrä on osa kuvan säätöjen välimuistiavainta.
/// </summary>
public sealed record ToneCurve
{
    private static readonly CurvePoint[] Straight = [new(0, 0), new(1, 1)];

    public IReadOnlyList<CurvePoint> Points { get; init; } = Straight;

    /// <summary>True when every point lies on the diagonal and the points reach both ends, so the
    /// curve maps each tone to itself; short of an end, Evaluate holds the tones beyond it flat.</summary>
    public bool IsStraight => Points.All(p => p.X == p.Y) && Points.Any(p => p.X == 0) && Points.Any(p => p.X == 1);

    public bool Equals(ToneCurve? other) => other is not null && Points.SequenceEqual(other.Points);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var p in Points) hash.Add(p);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The curve's value at x. The curve passes through every point: a monotone cubic between them
    /// (Fritsch–Carlson), so a rising set of points never overshoots into a dip, and flat beyond the
    /// first and last point.
    /// </summary>
    public double Evaluate(double x)
    {
        var p = Points.OrderBy(q => q.X).ToArray();
        if (p.Length == 0) return x;
        if (x <= p[0].X) return p[0].Y;
        if (x >= p[^1].X) return p[^1].Y;
        int n = p.Length;
        var slope = new double[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            double dx = p[i + 1].X - p[i].X;
            slope[i] = dx > 0 ? (p[i + 1].Y - p[i].Y) / dx : 0;
        }
        var tangent = new double[n];
        tangent[0] = slope[0];
        tangent[n - 1] = slope[n - 2];
        for (int i = 1; i < n - 1; i++)
            tangent[i] = slope[i - 1] * slope[i] <= 0 ? 0 : (slope[i - 1] + slope[i]) / 2;
        for (int i = 0; i < n - 1; i++)
        {
            if (slope[i] == 0) { tangent[i] = tangent[i + 1] = 0; continue; }
            double a = tangent[i] / slope[i], b = tangent[i + 1] / slope[i], s = a * a + b * b;
            // Tangents this steep would make the segment overshoot; scaling them keeps it monotone.
            if (s > 9)
            {
                double t = 3 / Math.Sqrt(s);
                tangent[i] = t * a * slope[i];
                tangent[i + 1] = t * b * slope[i];
            }
        }
        int k = 0;
        while (k < n - 2 && x > p[k + 1].X) k++;
        double h = p[k + 1].X - p[k].X;
        if (h <= 0) return p[k + 1].Y;
        double u = (x - p[k].X) / h, u2 = u * u, u3 = u2 * u;
        return (2 * u3 - 3 * u2 + 1) * p[k].Y + (u3 - 2 * u2 + u) * h * tangent[k]
            + (-2 * u3 + 3 * u2) * p[k + 1].Y + (u3 - u2) * h * tangent[k + 1];
    }

    /// <summary>Points held to 0–1 and ordered by X; fewer than two points give the straight line.</summary>
    public ToneCurve Sanitized()
    {
        var points = (Points ?? Straight)
            .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
            .Select(p => new CurvePoint(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1)))
            .OrderBy(p => p.X).ToArray();
        return points.Length < 2 ? new ToneCurve() : new ToneCurve { Points = points };
    }
}

/// <summary>Värikanavasäädön kahdeksan värialuetta: näyttöväri ja nimi.</summary>
public static class HslBands
{
    /// <summary>Centre hue of each band in degrees, in the order of Swatches and Names.</summary>
    internal static readonly double[] Hues = [0, 30, 60, 120, 180, 240, 270, 300];

    public static uint[] Swatches { get; } =
        [0xFFE53935, 0xFFFB8C00, 0xFFFDD835, 0xFF43A047, 0xFF00ACC1, 0xFF1E88E5, 0xFF8E24AA, 0xFFD81B60];

    public static string[] Names { get; } =
        ["Punaiset", "Oranssit", "Keltaiset", "Vihreät", "Turkoosit", "Siniset", "Violetit", "Magentat"];
}

/// <summary>
/// Lisäsäädöt: käyrät, tasot, valkotasapaino, varjot ja kirkkaat kohdat, värikanavat, vinjetointi ja
/// rakeisuus. Oletusarvot eivät muuta kuvaa. Vertailu on sisällön mukainen (taulukot ja pistelistat
/// verrataan alkioittain), koska ImageLook.IsDefault ja PixelAdjustKey nojaavat siihen.
/// </summary>
public sealed record AdvancedLook
{
    public ToneCurve CurveMaster { get; init; } = new();
    public ToneCurve CurveRed { get; init; } = new();
    public ToneCurve CurveGreen { get; init; } = new();
    public ToneCurve CurveBlue { get; init; } = new();
    /// <summary>Black point, 0–0.9: tones at or below it become black.</summary>
    public double LevelsBlack { get; init; }
    /// <summary>White point, 0.1–1: tones at or above it become white.</summary>
    public double LevelsWhite { get; init; } = 1;
    /// <summary>Midtone, 0.2–3; above 1 brightens.</summary>
    public double Gamma { get; init; } = 1;
    /// <summary>−1 cool … 1 warm.</summary>
    public double Temperature { get; init; }
    /// <summary>−1 green … 1 magenta.</summary>
    public double Tint { get; init; }
    public double Shadows { get; init; }
    public double Highlights { get; init; }
    /// <summary>8 bands × (hue, saturation, lightness), each −1…1; hue ±1 is ±30°.</summary>
    public double[] Hsl { get; init; } = new double[24];
    /// <summary>−1 lightens the edges … 1 darkens them.</summary>
    public double Vignette { get; init; }
    public double Grain { get; init; }

    public bool HasCurves => !(CurveMaster.IsStraight && CurveRed.IsStraight && CurveGreen.IsStraight && CurveBlue.IsStraight);
    public bool HasLevels => LevelsBlack != 0 || LevelsWhite != 1 || Gamma != 1;
    public bool HasBalance => Temperature != 0 || Tint != 0;
    public bool HasToneBands => Shadows != 0 || Highlights != 0;
    public bool HasHsl => Hsl.Any(v => v != 0);
    public bool IsNeutral => !HasCurves && !HasLevels && !HasBalance && !HasToneBands && !HasHsl && Vignette == 0 && Grain == 0;

    /// <summary>Component 0 hue, 1 saturation, 2 lightness.</summary>
    public double HslValue(int band, int component) => Hsl[band * 3 + component];

    public AdvancedLook WithHsl(int band, int component, double value)
    {
        var hsl = (double[])Hsl.Clone();
        hsl[band * 3 + component] = value;
        return this with { Hsl = hsl };
    }

    /// <summary>Each value held to the range of its slider; a missing or non-finite one takes its default.</summary>
    public AdvancedLook Sanitized() => this with
    {
        CurveMaster = (CurveMaster ?? new()).Sanitized(), CurveRed = (CurveRed ?? new()).Sanitized(),
        CurveGreen = (CurveGreen ?? new()).Sanitized(), CurveBlue = (CurveBlue ?? new()).Sanitized(),
        LevelsBlack = ImageLook.Clean(LevelsBlack, 0, 0.9, 0), LevelsWhite = ImageLook.Clean(LevelsWhite, 0.1, 1, 1),
        Gamma = ImageLook.Clean(Gamma, 0.2, 3, 1),
        Temperature = ImageLook.Clean(Temperature, -1, 1, 0), Tint = ImageLook.Clean(Tint, -1, 1, 0),
        Shadows = ImageLook.Clean(Shadows, -1, 1, 0), Highlights = ImageLook.Clean(Highlights, -1, 1, 0),
        // An array of another length comes from a damaged file: its values cannot be matched to bands.
        Hsl = Hsl is { Length: 24 } ? Hsl.Select(v => ImageLook.Clean(v, -1, 1, 0)).ToArray() : new double[24],
        Vignette = ImageLook.Clean(Vignette, -1, 1, 0), Grain = ImageLook.Clean(Grain, 0, 1, 0),
    };

    public bool Equals(AdvancedLook? other) => other is not null
        && CurveMaster == other.CurveMaster && CurveRed == other.CurveRed
        && CurveGreen == other.CurveGreen && CurveBlue == other.CurveBlue
        && LevelsBlack == other.LevelsBlack && LevelsWhite == other.LevelsWhite && Gamma == other.Gamma
        && Temperature == other.Temperature && Tint == other.Tint
        && Shadows == other.Shadows && Highlights == other.Highlights
        && Hsl.AsSpan().SequenceEqual(other.Hsl) && Vignette == other.Vignette && Grain == other.Grain;

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(CurveMaster); hash.Add(CurveRed); hash.Add(CurveGreen); hash.Add(CurveBlue);
        hash.Add(LevelsBlack); hash.Add(LevelsWhite); hash.Add(Gamma);
        hash.Add(Temperature); hash.Add(Tint); hash.Add(Shadows); hash.Add(Highlights);
        foreach (double v in Hsl) hash.Add(v);
        hash.Add(Vignette); hash.Add(Grain);
        return hash.ToHashCode();
    }
}
