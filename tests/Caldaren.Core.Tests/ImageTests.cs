/*
 * Tests the image calculations and pixel operations: list sorting, placing an image inside a frame
 * by fit mode, pan and zoom, resolution grades, crop dragging and aspect changes, face-based
 * framing, and in-place colour changes on BGRA byte buffers. Pixel tests build small buffers with
 * Pixels or Gray, run one operation and check chosen bytes.
 */
using Caldaren.Core;

namespace Caldaren.Core.Tests;

/// <summary>Image list order (E6), placement in a frame (F2-F4), crop (G1), adjustments (G2, G3, G5, G8)
/// and face framing (H4).</summary>
public sealed class ImageTests
{
    static readonly DateTime Day = new(2024, 6, 1);

    /// <summary>
    /// Three images that each order ranks differently. Their names mix letter case and digit
    /// widths, the second has no date taken, and one is landscape (400×300) while two are portrait.
    /// </summary>
    static readonly ImageSortInfo[] Infos =
    [
        new("c/IMG_10.jpg", Day.AddDays(1), Day, 400, 300),
        new("a/img_2.jpg", null, Day.AddDays(3), 300, 400),
        new("b/IMG_1.jpg", Day.AddDays(2), Day.AddDays(5), 300, 400),
    ];

    /// <summary>
    /// Name order is natural and ignores case (IMG_1, img_2, IMG_10). For Taken, img_2 falls back
    /// to its modified date Day+3, so it follows IMG_10 (Day+1) and IMG_1 (Day+2).
    /// </summary>
    [Theory]
    [InlineData(ImageOrder.Name, false, "IMG_1 img_2 IMG_10")]
    [InlineData(ImageOrder.Name, true, "IMG_10 img_2 IMG_1")]
    [InlineData(ImageOrder.Taken, false, "IMG_10 IMG_1 img_2")]         // no date taken: the modified time
    [InlineData(ImageOrder.Modified, false, "IMG_10 img_2 IMG_1")]
    [InlineData(ImageOrder.PortraitFirst, false, "IMG_1 img_2 IMG_10")]  // by date within each orientation
    [InlineData(ImageOrder.PortraitFirst, true, "IMG_10 img_2 IMG_1")]
    [InlineData(ImageOrder.LandscapeFirst, false, "IMG_10 IMG_1 img_2")]
    public void Sort_OrdersTheImageList(ImageOrder order, bool descending, string expected)
    {
        // Sort takes a function that gets the sort info from each item; here the items are the
        // infos themselves.
        var sorted = ImageOrdering.Sort(Infos, i => i, order, descending);
        Assert.Equal(expected, string.Join(" ", sorted.Select(i => Path.GetFileNameWithoutExtension(i.Path))));
    }

    /// <summary>
    /// A 200×200 image in a 100×50 frame. Fill covers the frame at 100×100 and centres it, so Y =
    /// (50 − 100)/2 = −25. Fit shrinks it to 50×50 with X = 25. Stretch takes the frame's own size.
    /// The varied pan is the vertical one.
    /// </summary>
    [Theory]
    [InlineData(FitMode.Fill, 0, 0, -25, 100, 100)]
    [InlineData(FitMode.Fill, -1, 0, 0, 100, 100)]     // pan −1 puts the image's top edge at the frame's
    [InlineData(FitMode.Fit, 0, 25, 0, 50, 50)]
    [InlineData(FitMode.Stretch, 0, 0, 0, 100, 50)]
    public void Placement_FillsFitsOrStretchesTheImage(FitMode mode, double pan, double x, double y, double w, double h) =>
        Assert.Equal(new RectMm(x, y, w, h), ImagePlacement.ImageRect(new(0, 0, 100, 50), 200, 200, mode, 0, pan));

    [Fact]
    public void ZoomAt_KeepsThePointUnderThePointer()
    {
        var frame = new RectMm(0, 0, 100, 100);
        // The zoom goes from 1 to 2 with the pointer at (25, 25), a quarter into the image. Both
        // pans become −0.5, so the 200 mm image starts at −25 and −25 + 0.25·200 = 25 keeps that
        // point under the pointer.
        var (zoom, panX, panY) = ImagePlacement.ZoomAt(frame, 100, 100, FitMode.Fit, 0, 0, 1, 2, 25, 25);
        Assert.Equal((2.0, -0.5, -0.5), (zoom, panX, panY));
        var image = ImagePlacement.ImageRect(frame, 100, 100, FitMode.Fit, panX, panY, zoom);
        Assert.Equal(25, image.X + 0.25 * image.Width);
        // A requested zoom of 20 comes back as MaxZoom.
        Assert.Equal(ImagePlacement.MaxZoom, ImagePlacement.ZoomAt(frame, 100, 100, FitMode.Fit, 0, 0, 1, 20, 50, 50).zoom);
    }

    /// <summary>
    /// 220 and 150 dpi fall into the higher grade; NaN grades as Poor.
    /// </summary>
    [Theory]
    [InlineData(220, ResolutionLevel.Good)]
    [InlineData(219.9, ResolutionLevel.Fair)]
    [InlineData(150, ResolutionLevel.Fair)]
    [InlineData(149.9, ResolutionLevel.Poor)]
    [InlineData(double.NaN, ResolutionLevel.Poor)]
    public void Classify_CountsEachBoundaryAsTheHigherLevel(double dpi, ResolutionLevel level) =>
        Assert.Equal(level, Resolution.Classify(dpi));

    /// <summary>
    /// With aspect 1, dragging the corner to bottom 0.7 gives a height of 0.5 × 500 = 250 px. The
    /// width must then also be 250 px = 0.25, so Right = 0.45.
    /// </summary>
    [Theory]
    [InlineData(CropMath.Move, 0.8, 0, null, 0.6, 0.2, 1, 0.6)]     // moved, stopped at the image edge
    [InlineData(2, 0.1, 0.1, null, 0.2, 0.2, 0.7, 0.7)]
    [InlineData(2, 0.1, 0.1, 1.0, 0.2, 0.2, 0.45, 0.7)]             // square in pixels
    [InlineData(0, 0.5, 0, null, 0.5, 0.2, 0.6, 0.6)]               // dragged past the fixed corner: no flip
    [InlineData(4, 0, -0.1, 2.0, 0.15, 0.1, 0.65, 0.6)]             // top edge: width follows, centred
    public void Drag_MovesOrResizesTheCrop(int handle, double dx, double dy, double? aspect, double l, double t, double r, double b)
    {
        // Each case starts from a crop of 0.2–0.6 on both axes of a 1000×500 image, so one unit
        // across is twice as many pixels as one unit down. In the last case the top moves to 0.1:
        // the height is 0.5 = 250 px, the width must be 500 px = 0.5, and centred on 0.4 it runs
        // 0.15–0.65.
        var crop = CropMath.Drag(new ImageCrop(0.2, 0.2, 0.6, 0.6), handle, dx, dy, 1000, 500, aspect);
        Assert.Equal([l, t, r, b], [crop.Left, crop.Top, crop.Right, crop.Bottom], (x, y) => Math.Abs(x - y) < 1e-9);
    }

    [Fact]
    public void WithAspect_KeepsTheAreaWhereItFits_AndFitFrameToAspectStaysOnThePage()
    {
        // The 0.6 × 0.4 crop has area 0.24; the square keeps it with side √0.24 around the same
        // centre. The full image at aspect 4 cannot keep its area, so it takes the full width and
        // a centred height of 0.25.
        var square = CropMath.WithAspect(new ImageCrop(0.2, 0.3, 0.8, 0.7), 1, 1000, 1000);
        Assert.Equal(Math.Sqrt(0.24), square.Width, 9);
        Assert.Equal(square.Width, square.Height, 9);
        Assert.Equal(0.5, (square.Left + square.Right) / 2, 9);
        Assert.Equal(new ImageCrop(0, 0.375, 1, 0.625), CropMath.WithAspect(ImageCrop.Full, 4, 1000, 1000));

        // The area of 10 000 mm² is kept at aspect 2: 2·√5000 ≈ 141.4 wide and √5000 ≈ 70.7 high.
        // Centred on (60, 60), its left edge would be −10.7, so it is moved to 0, while Y stays at
        // 60 − √1250.
        var frame = CropMath.FitFrameToAspect(new RectMm(10, 10, 100, 100), 2, 210, 297);
        Assert.Equal([0, 60 - Math.Sqrt(1250), 2 * Math.Sqrt(5000), Math.Sqrt(5000)],
            [frame.X, frame.Y, frame.Width, frame.Height], (x, y) => Math.Abs(x - y) < 1e-9);
    }

    /// <summary>
    /// A 40×50 face box at (x, 20) with five points set relative to x, so faces differ only in
    /// position.
    /// </summary>
    static Face FaceAt(double x) =>
        new(x, 20, 40, 50, 0.9, [new(x + 10, 40), new(x + 30, 40), new(x + 20, 50), new(x + 15, 60), new(x + 25, 60)]);

    [Fact]
    public void Faces_HeadAreaSpansAllHeads_AndCenterOnBringsItToTheFrameCentre()
    {
        // Boxes 30–70 and 100–140 px across a 200 px width give 0.15 and 0.7 as the first and
        // third values. The centre used below, (0.425, 0.4), is the midpoint of these bounds. An
        // empty list gives the inverted (1, 1, 0, 0).
        Assert.Equal((0.15, 0.05, 0.7, 0.75), FaceFraming.HeadArea([FaceAt(30), FaceAt(100)], 200, 100));
        Assert.Equal((1.0, 1.0, 0.0, 0.0), FaceFraming.HeadArea([], 200, 100));

        var frame = new RectMm(0, 0, 100, 100);
        // Fill makes the 200×100 image 200 mm wide and 100 mm high in the 100 mm square, leaving
        // room to pan across but none up or down. Pan −0.3 puts the left edge at −35, so −35 +
        // 0.425·200 = 50, the frame centre.
        var (panX, panY) = FaceFraming.CenterOn(0.425, 0.4, frame, 200, 100, FitMode.Fill, 1, 0, 0.3);
        Assert.Equal(-0.3, panX, 9);
        Assert.Equal(0.3, panY);   // no room to move up or down: kept
        var image = ImagePlacement.ImageRect(frame, 200, 100, FitMode.Fill, panX, panY);
        Assert.Equal(50, image.X + 0.425 * image.Width, 9);
    }

    /// <summary>
    /// Four bytes per pixel in blue, green, red, alpha order, filled from a per-index function.
    /// </summary>
    static byte[] Pixels(int count, Func<int, (byte B, byte G, byte R, byte A)> pixel)
    {
        var bytes = new byte[count * 4];
        for (int i = 0; i < count; i++) (bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) = pixel(i);
        return bytes;
    }

    static byte[] Gray(int count, Func<int, int> value) => Pixels(count, i => ((byte)value(i), (byte)value(i), (byte)value(i), 255));

    [Fact]
    public void AutoEnhance_BrightensADarkImageAndDarkensAWashedOutOne()
    {
        // The dark ramp holds values 10–69 and the washed-out one 150–229. The 0.6 sharpen already
        // set is carried into the suggestion, while the fresh look below gets DefaultSharpen.
        var dark = AutoEnhance.Suggest(Gray(400, i => 10 + i % 60), new ImageLook { Sharpen = 0.6 });
        Assert.True(dark.Brightness > 0 && dark.Contrast > 0, $"{dark}");
        Assert.Equal(0.6, dark.Sharpen);

        var washed = AutoEnhance.Suggest(Gray(400, i => 150 + i % 80), new ImageLook());
        Assert.True(washed.Brightness < 0 && washed.Contrast > 0 && washed.Saturation > 1, $"{washed}");
        Assert.Equal(AutoEnhance.DefaultSharpen, washed.Sharpen);

        // Too few opaque pixels to measure: unchanged.
        var current = new ImageLook { Brightness = 0.2 };
        // Only 90 of the 400 pixels are opaque; Assert.Same checks that the very same look object
        // comes back.
        Assert.Same(current, AutoEnhance.Suggest(Pixels(400, i => (0, 0, 0, (byte)(i < 90 ? 255 : 0))), current));
    }

    [Theory]
    [InlineData("Negative", 205, 155, 55)]
    [InlineData("Saturation", 124, 124, 124)]
    [InlineData("Brightness", 114, 164, 255)]
    [InlineData("Sepia", 114, 147, 165)]
    public void Adjust_ChangesColoursAndKeepsAlpha(string change, byte b, byte g, byte r)
    {
        // The pixel is B 50, G 100, R 200, A 77. Negative gives 255 minus each. Saturation 0 gives
        // 124, the rounded 0.299·200 + 0.587·100 + 0.114·50 = 124.2. Brightness 0.5 adds 64, with
        // red clipped at 255.
        var look = change switch
        {
            "Negative" => new ImageLook { Negative = true },
            "Saturation" => new ImageLook { Saturation = 0 },
            "Brightness" => new ImageLook { Brightness = 0.5 },
            _ => new ImageLook { Sepia = true },
        };
        var pixel = new byte[] { 50, 100, 200, 77 };
        ImageAdjust.Apply(pixel, look, 1);
        Assert.Equal(new byte[] { b, g, r, 77 }, pixel);
    }

    [Theory]
    [InlineData(10, true)]      // a pupil-sized round spot
    [InlineData(400, false)]    // a large red area is left alone
    public void RedEye_FixesOnlySmallRoundRedSpots(int radiusSquared, bool fixedSpot)
    {
        const int n = 60;
        // A 60×60 image with a red disc centred at (30, 30) on a light background; only the disc's
        // squared radius changes.
        var pixels = Pixels(n * n, i => Math.Pow(i % n - 30, 2) + Math.Pow(i / n - 30, 2) <= radiusSquared
            ? ((byte)30, (byte)30, (byte)220, (byte)255) : ((byte)120, (byte)150, (byte)200, (byte)255));
        ImageAdjust.Apply(pixels, new ImageLook { RedEye = true }, n);
        // The byte at (30·60 + 30)·4 + 2 is the red of the centre pixel.
        Assert.Equal(fixedSpot, pixels[(30 * n + 30) * 4 + 2] < 100);
    }

    [Fact]
    public void Sharpen_RaisesContrastAtEdgesOnly()
    {
        // A 10×10 gray image: columns 0–4 are 100, columns 5–9 are 150. Across the edge, 100 drops
        // to 76 and 150 rises to 176, while columns 0 and 9 keep their values.
        var pixels = Gray(100, i => i % 10 < 5 ? 100 : 150);
        ImageAdjust.Apply(pixels, new ImageLook { Sharpen = 1 }, 10);
        // Reads the blue byte of column x in row 5.
        int At(int x) => pixels[(50 + x) * 4];
        Assert.Equal((100, 76, 176, 150), (At(0), At(4), At(5), At(9)));
    }

    /// <summary>
    /// Every art style except None.
    /// </summary>
    public static TheoryData<ArtStyle> Styles => new(ArtStyles.All.Where(s => s != ArtStyle.None).ToArray());

    [Theory, MemberData(nameof(Styles))]
    public void ArtStyle_ChangesThePixelsButNotAlpha(ArtStyle style)
    {
        // Seed 7 makes the noise the same on every run; alpha is fixed at 200 so any change to it
        // would show.
        var random = new Random(7);
        var pixels = Pixels(64 * 64, _ => ((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), 200));
        var before = (byte[])pixels.Clone();
        ArtStyles.Apply(pixels, 64, 64, ArtStyles.WithStyle(new ImageLook(), style));
        Assert.NotEqual(before, pixels);
        Assert.All(Enumerable.Range(0, 64 * 64), i => Assert.Equal(200, pixels[i * 4 + 3]));
    }

    [Theory]
    [InlineData(LookParts.Colors, true, false)]
    [InlineData(LookParts.Decoration, false, true)]
    [InlineData(LookParts.All, true, true)]
    public void PasteLook_CopiesOnlyTheChosenParts(LookParts parts, bool colors, bool decoration)
    {
        var source = new ImageLook { Brightness = 0.4, Style = ArtStyle.Oil, BorderMm = 3, ShadowMm = 2 };
        var clip = LookClip.From(source, new ImageCrop(0, 0, 0.5, 1));
        Assert.Equal("värit, kehys ja rajaus", clip.Describe());

        // Each chosen part is replaced wholesale: with Colors the target's saturation 1.5 becomes
        // the source's default 1.0, and with Decoration its mat of 5 becomes 0.
        var merged = LookTransfer.Merge(new ImageLook { Saturation = 1.5, MatMm = 5 }, clip.Look, parts);

        Assert.Equal(colors ? (0.4, 1.0, ArtStyle.Oil) : (0.0, 1.5, ArtStyle.None), (merged.Brightness, merged.Saturation, merged.Style));
        Assert.Equal(decoration ? (3.0, 0.0, 2.0) : (0.0, 5.0, 0.0), (merged.BorderMm, merged.MatMm, merged.ShadowMm));
        // The crop, copied as the source showed it, lands on a frame turned a quarter as its bottom half.
        Assert.Equal(new ImageCrop(0, 0.5, 1, 1), clip.Crop.FromOriented(1));
    }
}
