using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>Whole-text warp – a flat shear plus a pair of simple sine offsets, which
/// reproduces a "skew/wave/arc/perspective" curve without dragging in a perspective renderer.</summary>
public sealed record TextWarp
{
    /// <summary>Horizontal shear in degrees.</summary>
    public double Skew { get; init; }
    /// <summary>Sine wave: amplitude as a fraction of the text height.</summary>
    public double WaveHeight { get; init; }
    public double WaveCount { get; init; } = 1.5;
    public double WavePhase { get; init; }
    /// <summary>Vertical bulge at the horizontal centre, as a fraction of the text height.</summary>
    public double Bulge { get; init; }
    /// <summary>Tapers the width vertically and heights horizontally – a flat perspective foreshortening.</summary>
    public double PerspectiveX { get; init; }
    public double PerspectiveY { get; init; }

    /// <summary>
    /// Derived from the other properties, so it is not serialized. Skew is left out because a plain
    /// shear keeps straight lines straight.
    /// </summary>
    [JsonIgnore] public bool IsCurved => WaveHeight != 0 || Bulge != 0 || PerspectiveX != 0 || PerspectiveY != 0;

    /// <summary>Map one point from flat coordinates into warped ones; width/height/size are the box, for the
    /// boundary clamping and the wave/bulge magnitudes.</summary>
    public (double X, double Y) Map(double x, double y, double width, double height, double size)
    {
        // A degenerate box gives no relative position, so the point passes through unchanged.
        if (width <= 0 || height <= 0) return (x, y);
        // Coordinates are centred, so x = width/2 gives 1. Both ratios come from the unwarped
        // point, so later terms do not see earlier changes.
        var relX = Math.Clamp(2 * x / width, -1.5, 1.5);   // -1…1 across, slightly extended for the wave tails
        var relY = Math.Clamp(2 * y / height, -1.5, 1.5);

        // PerspectiveY 0.4 at relY 1 widens x by 20%.
        x *= 1 + PerspectiveY * relY * 0.5;   // taller at the bottom for a positive value
        y *= 1 + PerspectiveX * relX * 0.5;
        // Peaks at relX 0 and fades to nothing at |relX| ≥ 1; Bulge 0.2 lifts y by 20% at the
        // centre.
        y *= 1 + Bulge * Math.Max(0, 1 - relX * relX);
        // (relX+1)/2 maps the box to 0…1, so WaveCount is full cycles across the width; the phase
        // is in degrees.
        y += WaveHeight * size * Math.Sin(2 * Math.PI * WaveCount * (relX + 1) / 2 + WavePhase * Math.PI / 180);
        // Applied last, so it shears the already warped y. The ±60° clamp keeps the tangent
        // finite; Skew 45 with y 10 moves x by −10.
        x -= y * Math.Tan(Math.Clamp(Skew, -60, 60) * Math.PI / 180);
        return (x, y);
    }
}
