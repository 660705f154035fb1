namespace Caldaren.Core;

/// <summary>
/// Formatting of one run of text within a paragraph. Null properties
/// inherit the value from the text item it belongs to, so an unstyled
/// item renders exactly as one flat string.
/// </summary>
public sealed record CharFormat
{
    /// <summary>
    /// Bounds for Scale; nothing in this record enforces them.
    /// </summary>
    public const double MinScale = 0.1, MaxScale = 20;

    /// <summary>Null: the item's <see cref="TextItem.Bold"/>.</summary>
    public bool? Bold { get; init; }

    /// <summary>Null: the item's <see cref="TextItem.Italic"/>.</summary>
    public bool? Italic { get; init; }

    /// <summary>
    /// Underline and strike are not nullable, so they never inherit from the item, and their
    /// default is off.
    /// </summary>
    public bool Underline { get; init; }
    public bool Strike { get; init; }

    /// <summary>Null: the item's own <see cref="TextItem.Font"/>.</summary>
    public string? Font { get; init; }

    /// <summary>Horizontal stretch as a fraction of the point size.</summary>
    public double Scale { get; init; } = 1;

    /// <summary>Null: the item's <see cref="TextItem.Color"/>.</summary>
    public uint? Color { get; init; }

    /// <summary>The unstyled format — every property inherited.</summary>
    public static readonly CharFormat None = new();
}
