using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Draws a page document onto a DrawingContext. Scale is DIPs per millimetre,
/// so the same code draws the screen preview, the printout and the file exports.
/// </summary>
public static class PageRenderer
{
    private const double MaxPrintDpi = 600;

    /// <summary>
    /// Negative sizes are clamped to zero because the WPF Rect constructor throws on a negative
    /// width or height.
    /// </summary>
    public static Rect ToRect(RectMm r, double scale, double left = 0, double top = 0)
        => new(left + r.X * scale, top + r.Y * scale,
            Math.Max(0, r.Width * scale), Math.Max(0, r.Height * scale));

    /// <summary>
    /// Draws every image frame, clipped to its frame. Frames that bleed are first
    /// drawn clipped to the frame grown by the bleed; frames without an image
    /// draw their shape instead.
    /// </summary>
    public static void DrawImages(DrawingContext dc, PageDocument document,
        Func<Frame, BitmapSource> bitmap, double scale, double left = 0, double top = 0,
        Func<Frame, ImageLook>? lookOf = null)
    {
        var fitScale = document.OutputTransform.scale;
        double bleed = document.BleedMm * fitScale;
        ImageLook LookOf(Frame f) => lookOf?.Invoke(f) ?? f.Look;
        // A frame bleeds only when it is Fill or Stretch and has no rounded corner, border or mat.
        // Otherwise its image stays clipped to the frame itself.
        bool Bleeds(Frame f) => bleed > 0
            && (f.Fit == FitMode.Fill || f.Fit == FitMode.Stretch)
            && LookOf(f) is { CornerMm: <= 0, BorderMm: <= 0, HasMat: false };
        // The box grows by the bleed on every side. A 100 × 50 mm frame with 3 mm bleed at 10 mm,
        // 10 mm becomes 106 × 56 mm at 7 mm, 7 mm.
        RectMm ImageBox(Frame f)
        {
            var inner = document.OutputRect(f);
            return Bleeds(f) ? new RectMm(inner.X - bleed, inner.Y - bleed,
                inner.Width + 2 * bleed, inner.Height + 2 * bleed) : inner;
        }
        // The bleed pass runs over all frames before the main pass. That way each frame's own
        // image and decorations are drawn over any neighbour's bleed strip.
        if (bleed > 0)
            foreach (var frame in document.Frames)
                if (frame.Image is not null && Bleeds(frame))
                {
                    var clip = ToRect(ImageBox(frame), scale, left, top);
                    dc.PushClip(new RectangleGeometry(clip));
                    DrawFlipped(dc,
                        ImageLooks.Apply(bitmap(frame), LookOf(frame)),
                        ToRect(frame.ImageRect(ImageBox(frame)), scale, left, top), frame);
                    dc.Pop();
                }
        foreach (var frame in document.Frames)
        {
            if (frame.Image is null)
            {
                if (frame.Shape is { } sh)
                    DrawShape(dc, sh, ToRect(document.OutputRect(frame), scale, left, top), fitScale * scale);
                continue;
            }
            var box = ToRect(document.OutputRect(frame), scale, left, top);
            var look = LookOf(frame);
            // The corner radius is capped at half the shorter side, which is the largest radius
            // that still fits.
            var corner = Math.Min(look.CornerMm * fitScale * scale, Math.Min(box.Width, box.Height) / 2);
            // The shadow is drawn before the frame clip is pushed. Otherwise it would be clipped
            // away.
            if (look.ShadowMm > 0)
                DrawShadow(dc, box, corner, look.ShadowMm * fitScale * scale);
            // Photos are clipped to the frame so overflow never shows on the page.
            dc.PushClip(corner > 0 ? new RectangleGeometry(box, corner, corner)
                : new RectangleGeometry(box));
            if (look.HasMat)
            {
                // The colour is packed as ARGB; each shift and byte cast takes one channel.
                var c = System.Windows.Media.Color.FromArgb(
                    (byte)(look.MatColor >> 24), (byte)(look.MatColor >> 16),
                    (byte)(look.MatColor >> 8), (byte)look.MatColor);
                dc.DrawRectangle(new SolidColorBrush(c), null, box);
                // This clip is nested inside the frame clip, so the photo shows only in the mat's
                // inner area.
                dc.PushClip(new RectangleGeometry(ToRect(frame.MatInner(document.OutputRect(frame)),
                    scale, left, top)));
            }
            // The image is placed in the bleed-grown box here too, so it lines up with the strip
            // drawn in the bleed pass.
            DrawFlipped(dc, ImageLooks.Apply(bitmap(frame), look),
                ToRect(frame.ImageRect(ImageBox(frame)), scale, left, top), frame);
            if (look.HasMat)
                dc.Pop();
            dc.Pop();
            // The border is drawn after the clip is popped, so it is not cut off. The path is
            // inset by half the stroke width so the stroke stays inside the box, and its radius is
            // reduced by the same amount so the outer edge follows the clip. For example, a 10 DIP
            // corner with a 4 DIP border gives an inset of 2 and a radius of 8.
            if (look.BorderMm > 0)
            {
                var w = Math.Min(look.BorderMm * fitScale * scale, Math.Min(box.Width, box.Height) / 2);
                var c = System.Windows.Media.Color.FromArgb(
                    (byte)(look.BorderColor >> 24), (byte)(look.BorderColor >> 16),
                    (byte)(look.BorderColor >> 8), (byte)look.BorderColor);
                var rect = new Rect(box.X + w / 2, box.Y + w / 2,
                    Math.Max(0, box.Width - w), Math.Max(0, box.Height - w));
                var r = Math.Max(0, corner - w / 2);
                dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(c), w), rect, r, r);
            }
        }
    }

    /// <summary>Draws the shape of a frame without an image: rectangle or ellipse,
    /// filled and/or stroked, inside the frame box.</summary>
    private static void DrawShape(DrawingContext dc, ShapeStyle shape, Rect box, double unit)
    {
        // Nothing is drawn for a box with zero or negative size.
        if (box.Width <= 0 || box.Height <= 0) return;
        double sw = shape.HasStroke ? Math.Min(shape.StrokeMm * unit,
            Math.Min(box.Width, box.Height) / 2) : 0;
        var fill = shape.HasFill ? Frozen(shape.Fill) : null;
        var pen = sw > 0 ? new System.Windows.Media.Pen(Frozen(shape.Stroke), sw) : null;
        // A shape with neither fill nor stroke draws nothing.
        if (fill is null && pen is null) return;
        // Pen() centres the stroke on the path, so pull the path in by half of it
        // and the whole shape stays inside its frame box.
        var r = new Rect(box.X + sw / 2, box.Y + sw / 2,
            Math.Max(0, box.Width - sw), Math.Max(0, box.Height - sw));
        if (shape.Kind == ShapeKind.Ellipse)
            dc.DrawEllipse(fill, pen, new System.Windows.Point(r.X + r.Width / 2, r.Y + r.Height / 2),
                r.Width / 2, r.Height / 2);
        else
        {
            // The corner radius is reduced by half the stroke width, matching the inset path.
            double corner = Math.Max(0, Math.Min(shape.CornerMm * unit,
                Math.Min(box.Width, box.Height) / 2) - sw / 2);
            dc.DrawRoundedRectangle(fill, pen, r, corner, corner);
        }
    }

    internal static SolidColorBrush Frozen(uint argb)
    {
        var b = new SolidColorBrush(TextRenderer.ToColor(argb));
        b.Freeze();
        return b;
    }

    public static void DrawBackground(DrawingContext dc, PageDocument document, double scale,
        double left = 0, double top = 0)
    {
        if (document.Background is not { } bg) return;
        dc.DrawRectangle(Frozen(bg), null, ToRect(document.Page, scale, left, top));
    }

    /// <summary>
    /// Soft drop shadow under an image frame: translucent rounded rectangles stepped
    /// outwards and offset down and to the right, so no effects module is needed.
    /// Drawn before the image, so it lies underneath it.
    /// </summary>
    private static void DrawShadow(DrawingContext dc, Rect box, double radius, double size)
    {
        // Each layer adds alpha 15 of 255. The middle gets all eight layers and the rim only one,
        // so the shadow fades outwards.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(15, 0, 0, 0));
        brush.Freeze();
        const int steps = 8;
        var dx = size * 0.2;
        var dy = size * 0.5;
        for (int i = 0; i < steps; i++)
        {
            var t = i / (double)steps;
            // Spread runs from size down to size / 8 and never reaches zero. With size 10 it goes
            // 10, 8.75, … 1.25, all offset by (2, 5).
            var spread = size * (1 - t);
            var r = new Rect(box.X + dx - spread, box.Y + dy - spread,
                box.Width + 2 * spread, box.Height + 2 * spread);
            var rr = radius + spread;
            dc.DrawRoundedRectangle(brush, null, r, rr, rr);
        }
    }

    /// <summary>
    /// Horizontal and vertical flips are a negative-scale transform about the
    /// image's centre, so the same pair flips every output that uses this method.
    /// </summary>
    private static void DrawFlipped(DrawingContext dc, BitmapSource source, Rect rect,
        Frame frame)
    {
        if (!frame.FlipH && !frame.FlipV)
        {
            dc.DrawImage(source, rect);
            return;
        }
        dc.PushTransform(new ScaleTransform(frame.FlipH ? -1 : 1, frame.FlipV ? -1 : 1,
            rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
        dc.DrawImage(source, rect);
        dc.Pop();
    }

    /// <summary>
    /// Crop marks around the image frames, as computed by <see cref="CropMarks"/>;
    /// the screen, printout and file exports differ only in scale.
    /// </summary>
    public static void DrawCropMarks(DrawingContext dc, PageDocument document, double scale,
        double left = 0, double top = 0)
    {
        if (!document.CropMarks) return;
        var images = document.Frames.Where(f => f.Image is not null)
            .Select(document.OutputRect).ToList();
        // Pens thinner than 0.75 DIP are raised to it, so the marks stay visible at small preview
        // scales.
        var pen = new Pen(System.Windows.Media.Brushes.Black, Math.Max(0.75, 0.15 * scale));
        foreach (var (x1, y1, x2, y2) in CropMarks.Compute(
            images, !document.IsFree, document.Printable,
            document.BleedMm * document.OutputTransform.scale))
            dc.DrawLine(pen, new System.Windows.Point(left + x1 * scale, top + y1 * scale),
                new System.Windows.Point(left + x2 * scale, top + y2 * scale));
    }

    /// <summary>
    /// With no image frames there are no marks to fit. Otherwise an empty result from
    /// CropMarks.Compute means the marks do not fit.
    /// </summary>
    public static bool CropMarksFit(PageDocument document)
    {
        var images = document.Frames.Where(f => f.Image is not null)
            .Select(document.OutputRect).ToList();
        return images.Count == 0 || CropMarks.Compute(
            images, !document.IsFree, document.Printable,
            document.BleedMm * document.OutputTransform.scale).Count > 0;
    }

    /// <summary>A vector visual for PrintDialog or XpsDocumentWriter.</summary>
    public static DrawingVisual CreatePrintVisual(PageDocument document,
        PrintCalibration? calibration = null, bool forFile = false)
    {
        var v = new DrawingVisual();
        // This smooths the images downsampled for print.
        RenderOptions.SetBitmapScalingMode(v, System.Windows.Media.BitmapScalingMode.HighQuality);
        double scale = Units.MmToDip(1);
        // One resolution is kept per image, rotation and crop, and it is the largest any frame
        // needs. Frames sharing that key also share one decoded bitmap from the cache.
        var scales = document.Frames.Where(f => f.Image is not null)
            .GroupBy(f => (f.Image, f.QuarterTurns, f.Crop))
            .ToDictionary(g => g.Key, g => g.Max(f => BestDownsampleScale(document, f)));
        var cache = new Dictionary<(ImageAsset, int, ImageCrop), BitmapSource>();
        using var dc = v.RenderOpen();
        // Calibration is pushed first, so it is the outermost transform and also scales the
        // rotated page. The pops at the end undo the pushes in reverse order.
        bool calibrated = PushCalibration(dc, calibration, scale);
        // Only the printed page is rotated; files are never.
        bool rotated = !forFile && PushRotation(dc, document, scale);
        DrawBackground(dc, document, scale);
        DrawImages(dc, document, f => cache.GetValueOrDefault((f.Image!, f.QuarterTurns, f.Crop))
            ?? (cache[(f.Image!, f.QuarterTurns, f.Crop)] =
                f.Image!.FullResolution(f.QuarterTurns, scales[(f.Image!, f.QuarterTurns, f.Crop)], f.Crop)), scale);
        TextRenderer.Draw(dc, document,
            f => cache.GetValueOrDefault((f.Image!, f.QuarterTurns, f.Crop))
                ?? (cache[(f.Image!, f.QuarterTurns, f.Crop)] =
                    f.Image!.FullResolution(f.QuarterTurns, scales[(f.Image!, f.QuarterTurns, f.Crop)], f.Crop)),
            scale, TextRenderer.PrintDpi / 25.4, true);
        DrawCropMarks(dc, document, scale);
        if (rotated) dc.Pop();
        if (calibrated) dc.Pop();
        return v;
    }

    /// <summary>
    /// Scale at which the frame's image still gives <see cref="MaxPrintDpi"/> on
    /// paper; never above full resolution.
    /// </summary>
    private static double BestDownsampleScale(PageDocument document, Frame f)
    {
        var rect = f.ImageRect(document.OutputRect(f));
        // The pixels needed for 600 dpi are compared with the pixels present. For example, 50 mm
        // needs 50 / 25.4 × 600 ≈ 1181 px, so a 4000 px image gives 0.295. The larger axis wins,
        // so neither axis drops below 600 dpi, and the result is capped at 1 so the image is never
        // upscaled.
        double sx = rect.Width / 25.4 * MaxPrintDpi / f.ImagePixelWidth;
        double sy = rect.Height / 25.4 * MaxPrintDpi / f.ImagePixelHeight;
        return Math.Min(1, Math.Max(sx, sy));
    }

    /// <summary>One raster PDF page: the page rendered at the given DPI and stored as JPEG.</summary>
    public static PdfPage RenderPdfPage(PageDocument document, double dpi = 300, int quality = 92)
    {
        // JPEG has no alpha channel, so the page is rendered on white.
        var bitmap = RenderBitmap(document, dpi, transparent: false);
        var jpeg = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        jpeg.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        jpeg.Save(ms);
        return new PdfPage(ms.ToArray(), bitmap.PixelWidth, bitmap.PixelHeight,
            document.PageWidth, document.PageHeight);
    }

    /// <summary>Raster render of the whole page, on white unless transparent.</summary>
    public static RenderTargetBitmap RenderBitmap(PageDocument document, double dpi,
        bool transparent)
    {
        // The pixel size is rounded. For example, 210 mm at 300 dpi is 2480.3, giving 2480 px.
        int w = (int)Math.Round(document.PageWidth / 25.4 * dpi);
        int h = (int)Math.Round(document.PageHeight / 25.4 * dpi);
        var bitmap = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        // RenderTargetBitmap starts transparent, so white is rendered first when the page must be
        // opaque.
        if (!transparent)
        {
            var white = new DrawingVisual();
            using (var dc = white.RenderOpen())
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new Rect(0, 0, Units.MmToDip(document.PageWidth), Units.MmToDip(document.PageHeight)));
            bitmap.Render(white);
        }
        // The file render passes no calibration and forFile: true, so calibration and rotation are
        // never applied to files.
        bitmap.Render(CreatePrintVisual(document, null, forFile: true));
        return bitmap;
    }

    public static byte[] EncodeImage(BitmapSource bitmap, ImageExportOptions options)
    {
        BitmapEncoder encoder = options.Format switch
        {
            ExportFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = options.JpegQuality },
            ExportFormat.Png => new PngBitmapEncoder(),
            ExportFormat.Tiff => new TiffBitmapEncoder
            { Compression = System.Windows.Media.Imaging.TiffCompressOption.Lzw },
            _ => new System.Windows.Media.Imaging.BmpBitmapEncoder(),
        };
        // BMP and JPEG have no alpha channel.
        var source = options.Format is ExportFormat.Jpeg or ExportFormat.Bmp
            ? new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)
            : bitmap;
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Vector test sheet for checking the printer: two 100 mm rulers, a cross
    /// 20 mm from the edges and the printable area as a dashed line.
    /// </summary>
    public static DrawingVisual CreateTestVisual(PageDocument document, string printerName,
        PrintCalibration? calibration = null)
    {
        var output = new DrawingVisual();
        double scale = Units.MmToDip(1);
        var line = new Pen(System.Windows.Media.Brushes.Black, Units.MmToDip(0.2));
        var dashed = new Pen(System.Windows.Media.Brushes.Gray, Units.MmToDip(0.2))
        { DashStyle = System.Windows.Media.DashStyles.Dash };
        using var dc = output.RenderOpen();
        bool calibrated = PushCalibration(dc, calibration, scale);
        bool rotated = PushRotation(dc, document, scale);
        var printable = document.Printable;
        // The printable area is inset by 0.2 mm on each side, so the 0.2 mm dashed line lies
        // wholly inside it.
        dc.DrawRectangle(null, dashed,
            ToRect(new RectMm(printable.X + .2, printable.Y + .2, printable.Width - .4, printable.Height - .4), scale));
        double cx = document.PageWidth / 2, cy = document.PageHeight / 2;
        // Each ruler starts 50 mm before the page centre, so the two cross at their midpoints.
        double x = cx - 50, y = cy - 50;
        Point P(double x, double y) => new(x * scale, y * scale);
        void Line(double x1, double y1, double x2, double y2)
            => dc.DrawLine(line, P(x1, y1), P(x2, y2));
        void Text(string text, double x, double y)
            => dc.DrawText(new System.Windows.Media.FormattedText(text,
                System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI"), Units.MmToDip(3), System.Windows.Media.Brushes.Black, 1),
                P(x, y));
        Line(x, cy, x + PrintCalibration.LineMm, cy);
        Line(cx, y, cx, y + PrintCalibration.LineMm);
        // Ticks are placed every 5 mm, 3 mm long at each 10 mm and 1.5 mm otherwise.
        for (int i = 0; i <= PrintCalibration.LineMm; i += 5)
        {
            double h = i % 10 == 0 ? 3 : 1.5;
            Line(x + i, cy - h, x + i, cy);
            Line(cx, y + i, cx + h, y + i);
        }
        double r = PrintCalibration.CrossMm;
        // The cross is measured from the page corner, not the printable area, with 6 mm arms.
        Line(r - 6, r, r + 6, r); Line(r, r - 6, r, r + 6);
        Text("Risti 20 mm reunoista", r + 8, r - 1.5);
        Text("Caldaren – testiarkki", x, y - 14);
        Text($"{printerName}, {document.Paper.Name}", x, y - 9);
        Text("Molempien janojen pituus on 100 mm.", x, y + 103);
        Text("Mittaa viivaimella. Katkoviiva = tulostusalue.", x, y + 108);
        if (rotated) dc.Pop();
        if (calibrated) dc.Pop();
        return output;
    }

    private static bool PushRotation(DrawingContext dc, PageDocument document, double scale)
    {
        if (!document.Rotate180) return false;
        // Rotating about the page centre keeps the page in the same place.
        dc.PushTransform(new System.Windows.Media.RotateTransform(
            180, document.PageWidth * scale / 2, document.PageHeight * scale / 2));
        return true;
    }

    /// <summary>
    /// Printer calibration: a scale and offset applied only when a calibration
    /// other than the default is passed in.
    /// </summary>
    private static bool PushCalibration(DrawingContext dc, PrintCalibration? calibration, double scale)
    {
        if (calibration is null || calibration.IsDefault) return false;
        // Scale applies about the page origin and then the offset is added. With ScaleX 1.01, a
        // point at 100 mm lands at 101 mm plus the offset.
        dc.PushTransform(new System.Windows.Media.MatrixTransform(calibration.ScaleX, 0,
            0, calibration.ScaleY, calibration.OffsetXMm * scale, calibration.OffsetYMm * scale));
        return true;
    }
}
