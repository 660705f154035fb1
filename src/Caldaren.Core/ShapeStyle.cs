namespace Caldaren.Core;

/// <summary>
/// Kuvattoman kehyksen muoto: suorakulmio tai ellipsi, täyttö ja ääriviiva. Värit ovat ARGB-muodossa.
/// Tallennetaan työtiedostoon, ja ToString on osa piirtovälimuistin avainta.
/// </summary>
public sealed record ShapeStyle
{
    public ShapeKind Kind { get; init; } = ShapeKind.Rectangle;
    public uint Fill { get; init; } = 0xFFD9D9D9;
    public uint Stroke { get; init; } = 0xFF000000;
    public double StrokeMm { get; init; } = 0.5;
    /// <summary>Corner radius of a rectangle; an ellipse ignores it.</summary>
    public double CornerMm { get; init; }
    public bool HasFill { get; init; } = true;
    public bool HasStroke { get; init; } = true;

    /// <summary>
    /// A line is a filled rectangle without outline; its frame is 100 mm wide and 1 mm high,
    /// so the fill is the line's colour.
    /// </summary>
    public static ShapeStyle Line { get; } = new() { Fill = 0xFF000000, HasStroke = false };
}
