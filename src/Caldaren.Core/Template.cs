using System.Text.Json.Serialization;

namespace Caldaren.Core;

/// <summary>
/// Image placement template with left/right and top/bottom margins and spaces. JSON form is used to save templates.
/// </summary>
public sealed record Template
{
    /// <summary>
    /// Name of the template.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// How the template places and sizes the images.
    /// </summary>
    public TemplateKind Kind { get; init; }

    /// <summary>
    /// Horizontal cells in a grid template.
    /// </summary>
    public int Columns { get; init; } = 1;

    /// <summary>
    /// Vertical cells in a grid template.
    /// </summary>
    public int Rows { get; init; } = 1;

    /// <summary>
    /// Fixed cell width in millimetres.
    /// </summary>
    public double CellWidthMm { get; init; }

    /// <summary>
    /// Fixed cell height in millimetres.
    /// </summary>
    public double CellHeightMm { get; init; }

    /// <summary>
    /// Uniform margin on every page side. Overridden per side by the values below.
    /// </summary>
    public double MarginMm { get; init; }

    /// <summary>
    /// Uniform space between cells. Overridden per axis by the values below.
    /// </summary>
    public double GapMm { get; init; }

    /// <summary>
    /// Left page margin. Unset sides follow <see cref="MarginMm"/>.
    /// </summary>
    public double? MarginLeftMm { get; init; }

    /// <summary>
    /// Top page margin. Unset sides follow <see cref="MarginMm"/>.
    /// </summary>
    public double? MarginTopMm { get; init; }

    /// <summary>
    /// Right page margin. Unset sides follow <see cref="MarginMm"/>.
    /// </summary>
    public double? MarginRightMm { get; init; }

    /// <summary>
    /// Bottom page margin. Unset sides follow <see cref="MarginMm"/>.
    /// </summary>
    public double? MarginBottomMm { get; init; }

    /// <summary>
    /// Horizontal space between cells. Unset follows <see cref="GapMm"/>.
    /// </summary>
    public double? GapXMm { get; init; }

    /// <summary>
    /// Vertical space between cells. Unset follows <see cref="GapMm"/>.
    /// </summary>
    public double? GapYMm { get; init; }

    /// <summary>
    /// Effective left page margin.
    /// </summary>
    [JsonIgnore]
    public double Left => MarginLeftMm ?? MarginMm;

    /// <summary>
    /// Effective top page margin.
    /// </summary>
    [JsonIgnore]
    public double Top => MarginTopMm ?? MarginMm;

    /// <summary>
    /// Effective right page margin.
    /// </summary>
    [JsonIgnore]
    public double Right => MarginRightMm ?? MarginMm;

    /// <summary>
    /// Effective bottom page margin.
    /// </summary>
    [JsonIgnore]
    public double Bottom => MarginBottomMm ?? MarginMm;

    /// <summary>
    /// Effective horizontal cell space.
    /// </summary>
    [JsonIgnore]
    public double GapX => GapXMm ?? GapMm;

    /// <summary>
    /// Effective vertical cell space.
    /// </summary>
    [JsonIgnore]
    public double GapY => GapYMm ?? GapMm;

    /// <summary>
    /// A copy where every margin and space uses one shared value.
    /// </summary>
    public Template WithUniformSpacing(double margin, double gap)
        => this with
        {
            MarginMm = margin,
            GapMm = gap,
            MarginLeftMm = null,
            MarginTopMm = null,
            MarginRightMm = null,
            MarginBottomMm = null,
            GapXMm = null,
            GapYMm = null,
        };

    /// <summary>
    /// Preferred paper size name. Unset when paper does not matter.
    /// </summary>
    public string PaperName { get; init; }

    /// <summary>
    /// Whether the preferred paper is landscape.
    /// </summary>
    public bool Landscape { get; init; }

    /// <summary>
    /// Explicit coordinates for custom templates.
    /// </summary>
    public List<RectMm> Frames { get; init; } = [];

    /// <summary>
    /// Replaces the record's generated ToString, which would list every property, so only the name
    /// appears wherever a template is turned into text.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Templates that exist before any custom ones.
    /// </summary>
    public static IReadOnlyList<Template> BuiltIn { get; } =
    [
        new() { Name = "Vapaa sijoittelu", Kind = TemplateKind.Free },
        new() { Name = "1 kuva", Kind = TemplateKind.Grid, Columns = 1, Rows = 1, MarginMm = 5 },
        new() { Name = "2 kuvaa", Kind = TemplateKind.Grid, Columns = 1, Rows = 2, MarginMm = 5, GapMm = 3 },
        new() { Name = "2 × 2", Kind = TemplateKind.Grid, Columns = 2, Rows = 2, MarginMm = 5, GapMm = 3 },
        new() { Name = "3 × 3", Kind = TemplateKind.Grid, Columns = 3, Rows = 3, MarginMm = 5, GapMm = 3 },
        new() { Name = "105 × 148 mm (A6)", Kind = TemplateKind.FixedSize, CellWidthMm = 105, CellHeightMm = 148 },
        new() { Name = "Passikuva 36 × 47 mm", Kind = TemplateKind.FixedSize, CellWidthMm = PassportPhoto.WidthMm, CellHeightMm = PassportPhoto.HeightMm, MarginMm = 5, GapMm = 2 },
        new() { Name = "Korttiarkki 90 × 50 mm", Kind = TemplateKind.FixedSize, CellWidthMm = 90, CellHeightMm = 50, MarginMm = 5, GapMm = 2 },
    ];
}
