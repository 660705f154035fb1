/*
 * Tests page layout in millimetres on A4: cells built from grid, fixed-size and custom templates,
 * the choice of paper and cell orientation, paper sizes by name, placing a copy of a frame,
 * snapping a moving rectangle or edge to guide lines, and measuring distances from a point.
 */
using Caldaren.Core;

namespace Caldaren.Core.Tests;

/// <summary>Page setup (C1, C5, C6, C9), copy placement (E9), snapping (F1) and measuring (K3).</summary>
public sealed class LayoutTests
{
    /// <summary>
    /// Takes a nullable so results can be passed directly; it asserts a value first, then compares
    /// within 1e-6 mm.
    /// </summary>
    static void Near(RectMm expected, RectMm? actual)
    {
        Assert.NotNull(actual);
        var a = actual.Value;
        Assert.Equal([expected.X, expected.Y, expected.Width, expected.Height], [a.X, a.Y, a.Width, a.Height],
            (x, y) => Math.Abs(x - y) < 1e-6);
    }

    [Fact]
    public void Grid_FillsThePageInReadingOrder_AndRotatedCellsSwapRowsAndColumns()
    {
        var cells = LayoutEngine.Build(Template.BuiltIn[4], 210, 297, rotateCells: false);
        // The expected sizes fit a 5 mm margin and 3 mm gaps: 210 − 10 − 6 = 194 across and 297 −
        // 10 − 6 = 281 down, shared by three cells each way. Cells run left to right, then down.
        double w = 194 / 3.0, h = 281 / 3.0;
        Assert.Equal(9, cells.Count);
        Near(new(5, 5, w, h), cells[0]);
        Near(new(5 + w + 3, 5, w, h), cells[1]);
        Near(new(5 + 2 * (w + 3), 5 + 2 * (h + 3), w, h), cells[8]);

        // "2 kuvaa" is one column of two; turned, the two sit side by side.
        var turned = LayoutEngine.Build(Template.BuiltIn[2], 210, 297, rotateCells: true);
        // Turned, the two cells share the width: (200 − 3)/2 = 98.5 each, with the second at 5 +
        // 98.5 + 3.
        Assert.Equal([new(5, 5, 98.5, 287), new(106.5, 5, 98.5, 287)], turned);
    }

    [Theory]
    [InlineData(6, false, 25, 11, 27, 36, 47)]   // passport photos centred inside the margins
    [InlineData(6, true, 28, 8, 16.5, 47, 36)]
    [InlineData(5, false, 4, 0, 0.5, 105, 148)]  // cells filling a side exactly still count
    public void FixedSize_FitsAsManyCellsAsThePageHolds(int builtIn, bool rotate, int count, double x, double y, double w, double h)
    {
        // For passport photos the numbers fit 36×47 mm cells with 2 mm gaps. Five across take 5·36
        // + 4·2 = 188, centred at (210 − 188)/2 = 11; five down take 243, centred at 27. In the
        // last case, two 105 mm cells exactly fill the 210 mm width.
        var cells = LayoutEngine.Build(Template.BuiltIn[builtIn], 210, 297, rotate);
        Assert.Equal(count, cells.Count);
        Near(new(x, y, w, h), cells[0]);
    }

    /// <summary>
    /// Templates that build no cells: a 150 mm margin, a bare FixedSize template, a 300 mm cell on
    /// a 210 mm page, and BuiltIn[0].
    /// </summary>
    public static TheoryData<Template> NothingFits => new()
    {
        Template.BuiltIn[4] with { MarginMm = 150 },
        new Template { Kind = TemplateKind.FixedSize },
        Template.BuiltIn[5] with { CellWidthMm = 300 },
        Template.BuiltIn[0],
    };

    [Theory, MemberData(nameof(NothingFits))]
    public void Build_GivesNoCellsWhenNothingFits(Template template) =>
        Assert.Empty(LayoutEngine.Build(template, 210, 297, rotateCells: false));

    [Fact]
    public void Custom_KeepsItsOwnFramesWhateverThePage()
    {
        var template = new Template { Kind = TemplateKind.Custom, Frames = [new(1, 2, 3, 4), new(50, 60, 70, 80)] };
        var frames = LayoutEngine.Build(template, 100, 100, rotateCells: true);
        Assert.Equal(template.Frames, frames);
        // Build returns its own list, so clearing it leaves the template's frames untouched,
        // whatever page size or rotation is given.
        frames.Clear();
        Assert.Equal(2, template.Frames.Count);
    }

    /// <summary>
    /// For BuiltIn[6], landscape paper with upright cells holds 28, as portrait paper with turned
    /// cells does above; the landscape pair is returned.
    /// </summary>
    [Theory]
    [InlineData(6, true, false, 28)]   // landscape paper wins the tie with turned cells: it is tried first
    [InlineData(4, false, false, 9)]   // all alike: the first combination stays
    [InlineData(0, false, false, 0)]
    public void BestOrientation_PicksTheCombinationThatFitsMost(int builtIn, bool landscape, bool rotate, int count) =>
        Assert.Equal((landscape, rotate, count), LayoutEngine.BestOrientation(Template.BuiltIn[builtIn], PaperSize.A4));

    [Fact]
    public void FitTo_MakesAPaperOfTheImageSize()
    {
        // 150.04 × 99.96 rounds to whole millimetres and is stored shorter side first, with
        // landscape set; Oriented(true) swaps it back, and the name parses back to the same size.
        var (size, landscape) = PaperSize.FitTo(150.04, 99.96);
        Assert.Equal(("100 × 150 mm", 100.0, 150.0, true), (size.Name, size.WidthMm, size.HeightMm, landscape));
        Assert.Equal((150.0, 100.0), size.Oriented(landscape));
        Assert.True(size.IsCustom);
        Assert.Equal(size, PaperSize.ByName(size.Name));
    }

    /// <summary>
    /// Custom names are read shorter side first and written with a decimal comma. 5 × 2000 comes
    /// back as 10 × 1000. An unknown name or null gives A4.
    /// </summary>
    [Theory]
    [InlineData("A5", "A5", 148, 210)]
    [InlineData("150.5 × 100 mm", "100 × 150,5 mm", 100, 150.5)]
    [InlineData("5 × 2000 mm", "10 × 1000 mm", 10, 1000)]
    [InlineData("Letter", "A4", 210, 297)]
    [InlineData(null, "A4", 210, 297)]
    public void ByName_FindsTheSizeParsesCustomOnesOrFallsBackToA4(string? name, string expected, double width, double height) =>
        Assert.Equal(new PaperSize(expected, width, height), PaperSize.ByName(name!));

    [Fact]
    public void Copy_GoesToTheNearestFreeSpot_BelowOnATie_OrNowhere()
    {
        var source = new RectMm(80, 100, 50, 30);
        // A copy 5 mm below (Y = 100 + 30 + 5) and one 5 mm above are the same distance from the
        // source, and below is chosen. In the 70×50 area there is no room for a second 50×30
        // frame.
        Assert.Equal(new RectMm(80, 135, 50, 30), CopyPlacement.FindFreeSpot(source, [source], new(0, 0, 210, 297), 5));
        Assert.Null(CopyPlacement.FindFreeSpot(source, [source], new(70, 90, 70, 50), 5));
    }

    [Fact]
    public void Snap_MovesToTheNearestEdgeOrCentreWithinTheThreshold()
    {
        var (rect, x, y) = Snapping.Snap(new RectMm(48, 10, 20, 21), [new RectMm(0, 0, 30, 30)], 100, 100, 3);
        Assert.Equal((new RectMm(50, 9, 20, 21), 50.0, (double?)30), (rect, x, y));
        Assert.Equal((new RectMm(20, 20, 5, 5), (double?)null, (double?)null),
            Snapping.Snap(new RectMm(20, 20, 5, 5), [], 100, 100, 3));
    }

    [Theory]
    [InlineData(false, false, 61, null)]
    [InlineData(true, false, 5, 5.0)]     // the printable area's edge is a line too
    [InlineData(false, true, 60, 60.0)]   // the same gap as between the other two
    public void Snap_UsesPrintableLinesAndEqualSpacing(bool printable, bool spacing, double x, double? line)
    {
        RectMm[] others = [new(0, 50, 20, 20), new(30, 50, 20, 20)];
        var moving = new RectMm(printable ? 7 : 61, 50, 20, 20);
        // The others span 0–20 and 30–50 with a 10 mm gap. At X 61, nothing lies within 3 mm. With
        // spacing, 50 + 10 = 60 becomes a line. At X 7, the printable edge 5 is the nearest line.
        var (rect, lineX, _) = Snapping.Snap(moving, others, 100, 100, 3, printable ? new RectMm(5, 5, 90, 90) : null, spacing);
        Assert.Equal((x, line), (rect.X, lineX));
    }

    [Fact]
    public void SnapEdges_SnapsEachDraggedEdgeOnItsOwn()
    {
        // Edge 48 moves to the page centre 50, and edge 93 moves to the printable bottom at 95.
        var (dx, dy, lineX, lineY) = Snapping.SnapEdges(48, 93, [new RectMm(0, 0, 30, 30)], 100, 100, 3, new RectMm(5, 5, 90, 90));
        Assert.Equal((2.0, 2.0, (double?)50, (double?)95), (dx, dy, lineX, lineY));
    }

    [Fact]
    public void Measure_OnAnObjectGivesItsDistancesToNeighboursAndPageEdges()
    {
        RectMm[] objects = [new(10, 10, 20, 20), new(50, 10, 20, 20)];
        // At (20, 20) inside the first object, lines run to the page's left edge (0–10) and to the
        // neighbour (30–50) across, and up to the page top (0–10) and down to the page bottom
        // (30–100).
        Assert.Equal([new(true, 0, 10, 20), new(true, 30, 50, 20), new(false, 0, 10, 20), new(false, 30, 100, 20)],
            Measuring.At(20, 20, objects, 100, 100));
        // Between objects only the gap they bound is measured; where nothing bounds it, nothing.
        Assert.Equal([new MeasureLine(true, 30, 50, 20)], Measuring.At(40, 20, objects, 100, 100));
        Assert.Empty(Measuring.At(40, 80, objects, 100, 100));
        Assert.Empty(Measuring.At(120, 20, objects, 100, 100));
    }
}
