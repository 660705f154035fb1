namespace Caldaren.Core;

/// <summary>
/// Printable page-size options, sized in millimetres. The ISO sizes are a small
/// fixed set, but the document itself may be described by any height × width —
/// a PDF page does not have to be an ISO format. Hence the explicit <see cref="Custom"/>
/// entry rather than a catalogue of every page the world has ever printed.
/// </summary>
public sealed record PaperSize(string Name, double WidthMm, double HeightMm)
{
    /// <summary>A6, 105 × 148 mm.</summary>
    public static readonly PaperSize A6 = new("A6", 105, 148);

    /// <summary>A5, 148 × 210 mm.</summary>
    public static readonly PaperSize A5 = new("A5", 148, 210);

    /// <summary>A4, 210 × 297 mm, the everyday default.</summary>
    public static readonly PaperSize A4 = new("A4", 210, 297);

    /// <summary>A3, 297 × 420 mm.</summary>
    public static readonly PaperSize A3 = new("A3", 297, 420);

    /// <summary>
    /// The selectable page sizes. <see cref="Custom"/> sizes are not among them.
    /// </summary>
    public static IReadOnlyList<PaperSize> All { get; } = [A6, A5, A4, A3];

    /// <summary>
    /// Finds the size with the given name, or parses a custom one written the way
    /// <see cref="Custom"/> names it, or falls back to A4. Never throws.
    /// </summary>
    public static PaperSize ByName(string name)
        => All.FirstOrDefault(p => p.Name == name) ?? TryParseCustom(name) ?? A4;

    /// <summary>
    /// The pattern matches only the exact " × " separator and the " mm" suffix that Custom writes,
    /// with either a comma or a point as the decimal mark.
    /// </summary>
    private static readonly
        System.Text.RegularExpressions.Regex CustomName
        = new(
            @"^(\d+(?:[.,]\d+)?) × (\d+(?:[.,]\d+)?) mm$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A size the world has no name for: whatever dimensions a real PDF page happens
    /// to have, stored in portrait order (width the shorter side).
    /// <para>
    /// Dimensions are rounded to one decimal and clamped to
    /// [<see cref="MinCustomMm"/>, <see cref="MaxCustomMm"/>], so a unit confusion
    /// (a page given in pixels) is clamped rather than becoming a page thousands of
    /// metres wide.
    /// </para>
    /// </summary>
    public static PaperSize Custom(double widthMm, double heightMm)
    {
        // Min and Max put the shorter side first, so Custom(297, 210) and Custom(210, 297) are the
        // same size. Clamping comes before rounding, so Custom(2000, 5) gives 10 × 1000 and
        // Custom(209.96, 297.04) gives 210 × 297.
        double w = Math.Round(Math.Clamp(Math.Min(widthMm, heightMm), MinCustomMm, MaxCustomMm), 1);
        double h = Math.Round(Math.Clamp(Math.Max(widthMm, heightMm), MinCustomMm, MaxCustomMm), 1);
        // Formatting is invariant and then points become commas, so the name always uses a decimal
        // comma, e.g. "210,5 × 297 mm". "0.#" drops a trailing ",0".
        return new PaperSize(
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                          $"{w:0.#} × {h:0.#} mm")
                  .Replace('.', ','),
            w, h);
    }

    /// <summary>The smallest custom dimension; anything tinier is a unit mistake, not a page.</summary>
    public const double MinCustomMm = 10;

    /// <summary>The largest custom dimension.</summary>
    public const double MaxCustomMm = 1000;

    /// <summary>
    /// Undoes <see cref="Custom"/>: accepts what <see cref="Custom"/> writes, in either
    /// decimal comma or point. Null when the name is not of that form.
    /// </summary>
    public static PaperSize? TryParseCustom(string? name)
    {
        // A null name gives null rather than throwing, so ByName can fall through to A4.
        if (name is null)
        {
            return null;
        }

        var m = CustomName.Match(name);
        if (!m.Success)
        {
            return null;
        }

        var c = System.Globalization.CultureInfo.InvariantCulture;
        // The comma becomes a point before the invariant parse, so "210,5" reads as 210.5. The
        // result goes back through Custom, so "5 × 2000 mm" parses to 10 × 1000.
        bool wOk = double.TryParse(m.Groups[1].Value.Replace(',', '.'), c, out double w);
        bool hOk = double.TryParse(m.Groups[2].Value.Replace(',', '.'), c, out double h);
        return wOk && hOk ? Custom(w, h) : null;
    }

    /// <summary>True when this size is not one of <see cref="All"/>.</summary>
    public bool IsCustom => All.All(p => p.Name != Name);

    /// <summary>
    /// The document's own size as a custom paper size, together with whether it is
    /// landscape (wider than tall).
    /// </summary>
    public static (PaperSize Size, bool Landscape) FitTo(double widthMm, double heightMm)
        => (Custom(widthMm, heightMm), widthMm > heightMm);

    /// <summary>The paper in portrait or landscape orientation.</summary>
    public (double Width, double Height) Oriented(bool landscape)
        => landscape ? (HeightMm, WidthMm) : (WidthMm, HeightMm);

    /// <summary>
    /// Returns the bare name for display instead of the record's default listing of its members.
    /// </summary>
    public override string ToString() => Name;
}
