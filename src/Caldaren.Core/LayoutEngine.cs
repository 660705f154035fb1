namespace Caldaren.Core;

/// <summary>
/// Frame positions of a template, including the best rotation of cells or paper.
/// <para>Example - a 3-column, 3-row grid on a 210 × 297 mm page:</para>
/// <code>
/// var template = Template.BuiltIn[4];                  // 3 × 3
/// var frames = LayoutEngine.Build(template, 210, 297,
///     rotateCells: false);                             // nine cells in row-reading order
/// </code>
/// </summary>
public static class LayoutEngine
{
    /// <summary>
    /// Slack in CountFit so that cells filling the space exactly, or overshooting by up to 0.05 mm
    /// through rounding, still count. Two 105 mm cells on a 210 mm page with no margins or gap give
    /// (210 + 0.05) / 105 = 2.0005, which is 2. Without the slack, a page of 209.999 mm would give
    /// 1.
    /// </summary>
    const double Tolerance = 0.05;

    /// <summary>
    /// Cells of a template on one page.
    /// </summary>
    /// <param name="template">Template to apply.</param>
    /// <param name="pageWidth">Page width in millimetres.</param>
    /// <param name="pageHeight">Page height in millimetres.</param>
    /// <param name="rotateCells">Turn the template cells sideways.</param>
    /// <returns>Frames in row-reading order, top to bottom, left to right.</returns>
    public static List<RectMm> Build(Template template, double pageWidth, double pageHeight, bool rotateCells)
    {
        switch (template.Kind)
        {
            case TemplateKind.Grid:
                {
                    // Rotating cells swaps the row and column counts. Math.Max(1) keeps a zero or
                    // negative count from dividing by zero below.
                    int rows = Math.Max(1, rotateCells ? template.Columns : template.Rows);
                    int columns = Math.Max(1, rotateCells ? template.Rows : template.Columns);
                    // 3 × 3 on 210 × 297 with 5 mm margins and 3 mm gaps: (210 - 10 - 6) / 3 =
                    // 64.67 mm wide, and (297 - 10 - 6) / 3 = 93.67 mm high.
                    double width = (pageWidth - template.Left - template.Right - (columns - 1) * template.GapX) / columns;
                    double height = (pageHeight - template.Top - template.Bottom - (rows - 1) * template.GapY) / rows;
                    // When the margins and gaps use up the page, no cells are returned instead of
                    // frames with negative size.
                    if (width <= 0 || height <= 0)
                    {
                        return [];
                    }

                    return Cells(columns, rows, width, height, template.GapX, template.GapY, template.Left, template.Top);
                }

            case TemplateKind.FixedSize:
                {
                    double cellWidth = rotateCells ? template.CellHeightMm : template.CellWidthMm;
                    double cellHeight = rotateCells ? template.CellWidthMm : template.CellHeightMm;
                    int columns = CountFit(pageWidth, cellWidth, template.Left + template.Right, template.GapX);
                    int rows = CountFit(pageHeight, cellHeight, template.Top + template.Bottom, template.GapY);
                    if (columns == 0 || rows == 0)
                    {
                        return [];
                    }

                    // The space left over is split evenly, so the block of cells is centred inside
                    // the margins. For 36 mm cells with a 5 mm margin and 2 mm gap on a 210 mm
                    // page, 5 columns use 188 mm, so left = 5 + 12 / 2 = 11.
                    double left = template.Left + (pageWidth - template.Left - template.Right
                        - columns * cellWidth - (columns - 1) * template.GapX) / 2;
                    double top = template.Top + (pageHeight - template.Top - template.Bottom
                        - rows * cellHeight - (rows - 1) * template.GapY) / 2;
                    return Cells(columns, rows, cellWidth, cellHeight, template.GapX, template.GapY, left, top);
                }

            case TemplateKind.Custom:
                // A copy, so callers can change the list without changing the template. Page size
                // and rotation do not affect custom frames.
                return [.. template.Frames];

            default:
                return [];
        }
    }

    /// <summary>
    /// Rotation combination that fits the most images, tried in the listed order on ties.
    /// </summary>
    public static (bool Landscape, bool RotateCells, int Capacity) BestOrientation(Template template, PaperSize paper)
    {
        (bool Landscape, bool RotateCells, int Capacity) best = (false, false, -1);
        foreach (bool rotateCells in new[] { false, true })
        {
            foreach (bool landscape in new[] { false, true })
            {
                (double pageWidth, double pageHeight) = paper.Oriented(landscape);
                int count = Build(template, pageWidth, pageHeight, rotateCells).Count;
                // Strict comparison keeps the earlier combination on ties. Because best starts at
                // -1, a template that fits nothing still returns (false, false, 0).
                if (count > best.Capacity)
                {
                    best = (landscape, rotateCells, count);
                }
            }
        }

        return best;
    }

    static int CountFit(double page, double cell, double margins, double gap)
    {
        // A zero or negative cell size, such as an unset fixed size, fits nothing. This also
        // avoids dividing by zero when the gap is zero.
        if (cell <= 0)
        {
            return 0;
        }

        // n cells need n * cell + (n - 1) * gap. Adding one gap turns this into n * (cell + gap).
        // Math.Max(0) covers margins wider than the page.
        return Math.Max(0, (int)Math.Floor((page - margins + gap + Tolerance) / (cell + gap)));
    }

    static List<RectMm> Cells(int columns, int rows, double width, double height,
        double gapX, double gapY, double left, double top)
    {
        var frames = new List<RectMm>(columns * rows);
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                frames.Add(new RectMm(
                    left + column * (width + gapX),
                    top + row * (height + gapY),
                    width,
                    height));
            }
        }

        return frames;
    }
}
