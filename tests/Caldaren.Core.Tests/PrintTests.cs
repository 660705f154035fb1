/*
 * Tests print output: crop marks around frames, shrinking a layout or moving a frame into the
 * printable area, refining a printer calibration from measured test-sheet readings, the PDF's
 * structure read back as Latin-1 text, export file names and resolution limits, page range parsing
 * and PDF option limits.
 */
using System.Text;
using System.Text.RegularExpressions;
using Caldaren.Core;

namespace Caldaren.Core.Tests;

/// <summary>Print options (C10), print preview (L5), calibration (L7), PDF (L8) and image export (L9).</summary>
public sealed class PrintTests
{
    static readonly RectMm Page = new(0, 0, 210, 297);

    [Fact]
    public void CropMarks_EightPerFrameJustOutsideItsCorners()
    {
        // Each corner gets two marks that stop 1 mm short of it and are 3.5 mm long, e.g. 15.5–19
        // at Y 20 for the top-left corner, and 61–64.5 at X 70 below the bottom right at Y 60.
        var marks = CropMarks.Compute([new RectMm(20, 20, 50, 40)], grid: false, Page);
        Assert.Equal(8, marks.Count);
        Assert.Contains(new Segment(15.5, 20, 19, 20), marks);
        Assert.Contains(new Segment(70, 61, 70, 64.5), marks);
    }

    [Theory]
    [InlineData(true, 0, 0, 10, null)]         // a grid marks each shared edge once, outside the block
    [InlineData(false, 3, 0, 8, "14 20 16.5 20")]  // with bleed the marks sit further out and are shorter
    [InlineData(false, 0, 18, 6, null)]        // marks off the printable area are dropped
    public void CropMarks_FollowGridBleedAndPrintableArea(bool grid, double bleed, double printableLeft, int count, string? mark)
    {
        RectMm[] frames = grid ? [new(20, 20, 50, 40), new(70, 20, 50, 40)] : [new(20, 20, 50, 40)];
        // The whole page serves as the printable area; only its left edge moves, to 18, which
        // drops the two marks left of the frame at 15.5–19.
        var marks = CropMarks.Compute(frames, grid, Page with { X = printableLeft }, bleed);
        Assert.Equal(count, marks.Count);
        if (mark?.Split(' ').Select(double.Parse).ToArray() is [var x1, var y1, var x2, var y2])
            Assert.Contains(new Segment(x1, y1, x2, y2), marks);
    }

    [Fact]
    public void FitToPrintable_ShrinksAndCentresTheLayout_OnlyWhenItSpillsOver()
    {
        var printable = new RectMm(5, 5, 200, 287);
        // Two halves cover the whole 210 mm width. Into 200 mm the scale is 200/210, and the
        // shrunk page is centred at X 5.
        var fit = FitToPrintable.Compute([new RectMm(0, 0, 105, 297), new RectMm(105, 0, 105, 297)], printable);
        Assert.Equal(200 / 210.0, fit.scale, 9);
        Assert.True(printable.Contains(FitToPrintable.Apply(Page, fit), 1e-9));
        Assert.Equal(5, FitToPrintable.Apply(Page, fit).X, 9);

        Assert.Equal((1.0, 0.0, 0.0), FitToPrintable.Compute([new RectMm(10, 10, 50, 50)], printable));
        // A frame 3 mm past the left printable edge is shifted by 3 without scaling; the tuple
        // holds scale, X shift and Y shift.
        Assert.Equal((1.0, 3.0, 0.0), FitToPrintable.Compute([new RectMm(2, 10, 50, 50)], printable));
    }

    [Theory]
    [InlineData(10, 10, 50, 50, 10, 10, 50, 50)]     // inside: unchanged
    [InlineData(-20, 10, 50, 50, 5, 10, 50, 50)]     // moved in, same size
    [InlineData(-10, 50, 300, 100, 5, 100 - 100 / 3.0, 200, 200 / 3.0)]   // also shrunk to fit, centre kept where it can
    public void MoveInside_BringsAFrameIntoThePrintableArea(double x, double y, double w, double h,
        double ex, double ey, double ew, double eh)
    {
        // In the last case, 300 mm is shrunk by 2/3 to 200 × 66.7. Its centre Y of 100 is kept,
        // giving 100 − 33.3, while X is pushed in to 5.
        var r = PrintFit.MoveInside(new RectMm(x, y, w, h), new RectMm(5, 5, 200, 287));
        Assert.Equal([ex, ey, ew, eh], [r.X, r.Y, r.Width, r.Height], (a, b) => Math.Abs(a - b) < 1e-9);
    }

    [Fact]
    public void Calibration_RefinesFromTestSheetReadings()
    {
        // The readings are taken against a 100 mm line and a cross at 20 mm. 102 gives a scale of
        // 100/102. The cross at 21.5 gives an offset of −1.5 plus the 20 mm point's scaling shift.
        // Y has no line reading, so it keeps scale 1, and 18 gives +2.
        var calibration = new PrintCalibration().Refine(lineX: 102, lineY: null, crossFromLeft: 21.5, crossFromTop: 18);
        Assert.Equal(100 / 102.0, calibration.ScaleX, 9);
        Assert.Equal(1, calibration.ScaleY);
        Assert.Equal(-1.5 + 20 * (1 - 100 / 102.0), calibration.OffsetXMm, 9);
        Assert.Equal(2, calibration.OffsetYMm, 9);
        // A sheet printed with it that measures right keeps it.
        var again = calibration.Refine(100, 100, 20, 20);
        Assert.Equal([calibration.ScaleX, calibration.ScaleY, calibration.OffsetXMm, calibration.OffsetYMm],
            [again.ScaleX, again.ScaleY, again.OffsetXMm, again.OffsetYMm], (a, b) => Math.Abs(a - b) < 1e-9);
    }

    [Theory]
    [InlineData(80.0, null, 1.05, 0)]      // scale held to ±5 %
    [InlineData(0.0, 40.0, 1, -10)]        // no line reading keeps the scale; offset held to ±10 mm
    [InlineData(double.NaN, null, 1, 0)]
    public void Calibration_KeepsItsLimits(double? line, double? cross, double scale, double offset)
    {
        // A line of 80 would mean 1.25 and is held at 1.05. A cross at 40 would mean −20 mm and is
        // held at −10. A line of 0 or NaN leaves the scale at 1.
        var calibration = new PrintCalibration().Refine(line, null, cross, null);
        Assert.Equal((scale, offset), (calibration.ScaleX, calibration.OffsetXMm));
    }

    [Fact]
    public void Pdf_HasOnePagePerInputAndAnXrefThatPointsAtEachObject()
    {
        // A minimal JPEG byte stream; each page gives pixel size, then millimetre size.
        byte[] jpeg = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        using var stream = new MemoryStream();
        PdfWriter.Write(stream, [new PdfPage(jpeg, 10, 14, 210, 297), new PdfPage(jpeg, 14, 10, 297, 210)], "Häät");
        var pdf = Encoding.Latin1.GetString(stream.ToArray());

        Assert.StartsWith("%PDF-1.4\n", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        Assert.Contains("/Count 2 /Kids [3 0 R 6 0 R]", pdf);
        // 210 mm is 210 × 72 / 25.4 = 595.276 pt.
        Assert.Contains("/MediaBox [0 0 595.276 841.89]", pdf);
        Assert.Contains("/MediaBox [0 0 841.89 595.276]", pdf);
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
        // Skips the "xref" line, the count line and the free entry 0, then reads the 10-digit
        // offset of each in-use entry and checks that it points at "i+1 0 obj".
        var offsets = pdf[xref..].Split('\n').Skip(3).TakeWhile(l => l.EndsWith(" n ")).Select(l => int.Parse(l[..10])).ToList();
        Assert.Equal(9, offsets.Count);
        Assert.All(offsets, (offset, i) => Assert.StartsWith($"{i + 1} 0 obj", pdf[offset..]));

        // An empty page list is rejected.
        Assert.Throws<ArgumentException>(() => PdfWriter.Write(stream, [], "tyhjä"));
    }

    /// <summary>
    /// Indexes count from 0. One sheet gets no number, and the number is padded to the width of the
    /// count: 3 of 12 gives "03", 9 of 9 gives "9".
    /// </summary>
    [Theory]
    [InlineData(0, 1, "arkki.jpg")]
    [InlineData(2, 12, "arkki-03.jpg")]
    [InlineData(8, 9, "arkki-9.jpg")]
    public void PathFor_NumbersSheetsSoThatTheySortInOrder(int index, int count, string expected) =>
        Assert.Equal(Path.Combine("kuvat", expected), ImageExportOptions.PathFor(Path.Combine("kuvat", "arkki.jpg"), index, count));

    [Fact]
    public void Export_FitsUpToTheMaximumResolutionForThePage()
    {
        // At 1114 dpi an A4 page is about 9210 × 13026 px, close to 120 million pixels, and 1115
        // no longer fits. A 100 mm square is held at MaxDpi instead. A zero-size page never fits.
        Assert.Equal(1114, ImageExportOptions.MaxDpiFor(210, 297));
        Assert.Equal(787, ImageExportOptions.MaxDpiFor(297, 420));
        Assert.Equal(ImageExportOptions.MaxDpi, ImageExportOptions.MaxDpiFor(100, 100));
        Assert.True(new ImageExportOptions(Dpi: 1114).Fits(210, 297));
        Assert.False(new ImageExportOptions(Dpi: 1115).Fits(210, 297));
        Assert.False(new ImageExportOptions().Fits(0, 297));
    }

    [Fact]
    public void PageRange_ParsesPagesDropsRepeats_AndRejectsABadPage()
    {
        // Pages are typed from 1 and returned from 0, sorted. "8-" runs to the last page, and
        // repeats are dropped. Empty text, 0, a reversed range or a page past the count gives
        // null.
        Assert.Equal([0, 1, 2, 4, 7, 8], PageRange.Parse("1-3, 5, 8-", 9));
        Assert.Equal([0, 1, 2], PageRange.Parse("1-3, 2", 9));
        Assert.All(["", "0", "3-1", "10"], text => Assert.Null(PageRange.Parse(text, 9)));
    }

    [Fact]
    public void PdfOptions_SanitizedPicksAnOfferedResolution_AndTheEstimateGrowsWithIt()
    {
        // A dpi of 175 becomes the offered 150. Quality is held between 30 and 100.
        var options = new PdfOptions { Dpi = 175, JpegQuality = 5 }.Sanitized();
        Assert.Equal((150, 30), (options.Dpi, options.JpegQuality));
        Assert.Equal(100, new PdfOptions { JpegQuality = 250 }.Sanitized().JpegQuality);
        Assert.True(new PdfOptions { Dpi = 300 }.EstimateBytes(210, 297, 1) > new PdfOptions { Dpi = 150 }.EstimateBytes(210, 297, 1));
    }
}
