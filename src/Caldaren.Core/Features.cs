namespace Caldaren.Core;

/// <summary>
/// Pure geometry behind the crop picker; crops are normalized 0…1 coordinates
/// of the image, while the math runs in pixels so aspects describe true shapes.
/// </summary>
public static class CropMath
{
    /// <summary>Drag handles: 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left, 4 top, 5 right, 6 bottom, 7 left, 8 move.</summary>
    public const int Move = 8;
    /// <summary>Apply a handle drag; results stay normalized and, when an aspect is
    /// given, inside the image at that pixel aspect.</summary>
    public static ImageCrop Drag(ImageCrop start, int handle, double dx, double dy,
        double pixelWidth, double pixelHeight, double? aspect)
    {
        // The math below works in pixels and converts at the end.
        double l = start.Left * pixelWidth, t = start.Top * pixelHeight;
        double w = start.Width * pixelWidth, h = start.Height * pixelHeight;
        // At least 4 px, and at least the 2 % floor that Sanitized, called from Make, enforces by
        // resetting the axis to full.
        double minW = Math.Max(4, ImageCrop.MinFraction * pixelWidth);
        double minH = Math.Max(4, ImageCrop.MinFraction * pixelHeight);
        double ddx = dx * pixelWidth, ddy = dy * pixelHeight;

        if (handle == Move)
        {
            l = Math.Clamp(l + ddx, 0, pixelWidth - w);
            t = Math.Clamp(t + ddy, 0, pixelHeight - h);
            return Make(l, t, w, h, pixelWidth, pixelHeight);
        }

        if (handle is >= 0 and <= 3)
        {
            // The corner opposite the dragged one stays fixed.
            bool fixedRight = handle is 0 or 3, fixedBottom = handle is 0 or 1;
            double fx = fixedRight ? l + w : l, fy = fixedBottom ? t + h : t;
            double mx = Math.Clamp((fixedRight ? l : l + w) + ddx, 0, pixelWidth);
            double my = Math.Clamp((fixedBottom ? t : t + h) + ddy, 0, pixelHeight);
            // Because the distance is used, dragging past the fixed corner does not flip the box;
            // it stays on its original side at that size.
            double cw = Math.Max(minW, Math.Abs(mx - fx)), ch = Math.Max(minH, Math.Abs(my - fy));
            // Room between the fixed corner and the image edge on the dragged side.
            double availW = fixedRight ? fx : pixelWidth - fx;
            double availH = fixedBottom ? fy : pixelHeight - fy;
            cw = Math.Min(cw, availW);
            ch = Math.Min(ch, availH);

            if (aspect is double ax && ax > 0)
            {
                if (cw / ch > ax) cw = ch * ax;
                else ch = cw / ax;
                // Re-apply the minimum size and the available room after each adjustment.
                if (cw < minW) { cw = minW; ch = cw / ax; }
                if (ch < minH) { ch = minH; cw = ch * ax; }
                if (cw > availW) { cw = availW; ch = cw / ax; }
                if (ch > availH) { ch = availH; cw = ch * ax; }
            }
            l = fixedRight ? fx - cw : fx;
            t = fixedBottom ? fy - ch : fy;
            return Make(l, t, cw, ch, pixelWidth, pixelHeight);
        }

        switch (handle)
        {
            case 4: double bottom = t + h; t = Math.Clamp(t + ddy, 0, bottom - minH); h = bottom - t; break;
            case 5: w = Math.Clamp(w + ddx, minW, pixelWidth - l); break;
            case 6: h = Math.Clamp(h + ddy, minH, pixelHeight - t); break;
            case 7: double right = l + w; l = Math.Clamp(l + ddx, 0, right - minW); w = right - l; break;
        }
        if (aspect is double a && a > 0)
        {
            if (handle is 4 or 6)
            {
                // Top/bottom edges hold the horizontal center; width follows the aspect
                // and is limited to what fits inside the image around that center.
                double cx = l + w / 2;
                double width = h * a;
                double maxWidth = 2 * Math.Min(cx, pixelWidth - cx);
                if (width > maxWidth)
                {
                    width = maxWidth;
                    h = width / a;
                    // With the top handle the bottom stays at the start's bottom edge, so a
                    // reduced height moves the top down.
                    if (handle == 4) t = start.Bottom * pixelHeight - h;
                }
                l = cx - width / 2;
                w = width;
            }
            else
            {
                // Left/right edges hold the vertical center; height follows.
                double cy = t + h / 2;
                double height = w / a;
                double maxHeight = 2 * Math.Min(cy, pixelHeight - cy);
                if (height > maxHeight)
                {
                    height = maxHeight;
                    w = height * a;
                    if (handle == 7) l = start.Right * pixelWidth - w;
                }
                t = cy - height / 2;
                h = height;
            }
        }
        return Make(l, t, w, h, pixelWidth, pixelHeight);
    }

    /// <summary>Active image crop scaled to the aspect while preserving its
    /// area when possible (clamped to whole bounds), centered on the crop;
    /// the picker's preset buttons.</summary>
    public static ImageCrop WithAspect(ImageCrop current, double aspect,
        double pixelWidth, double pixelHeight)
    {
        if (aspect <= 0 || pixelWidth <= 0 || pixelHeight <= 0) return current;
        double area = current.Width * pixelWidth * current.Height * pixelHeight;
        // Equal-area reshape: h = √(area / aspect). Example: a 600 × 400 crop (240 000 px²) at
        // aspect 1 becomes about 490 × 490.
        double h = Math.Sqrt(area / aspect), w = h * aspect;
        if (w > pixelWidth) { w = pixelWidth; h = w / aspect; }
        if (h > pixelHeight) { h = pixelHeight; w = h * aspect; }
        double cx = (current.Left + current.Right) / 2 * pixelWidth;
        double cy = (current.Top + current.Bottom) / 2 * pixelHeight;
        double l = Math.Clamp(cx - w / 2, 0, pixelWidth - w);
        double t = Math.Clamp(cy - h / 2, 0, pixelHeight - h);
        return Make(l, t, w, h, pixelWidth, pixelHeight);
    }

    /// <summary>Reshape a millimeter frame to the subject's width/height ratio, keeping its area
    /// where the page allows, centered on the frame and clamped to the page.</summary>
    public static RectMm FitFrameToAspect(RectMm frame, double aspect, double pageWidth, double pageHeight)
    {
        if (aspect <= 0) return frame;
        double h = Math.Sqrt(frame.Width * frame.Height / aspect), w = h * aspect;
        if (w > pageWidth) { w = pageWidth; h = w / aspect; }
        if (h > pageHeight) { h = pageHeight; w = h * aspect; }
        double x = Math.Clamp(frame.CenterX - w / 2, 0, Math.Max(0, pageWidth - w));
        double y = Math.Clamp(frame.CenterY - h / 2, 0, Math.Max(0, pageHeight - h));
        return new RectMm(x, y, w, h);
    }

    /// <summary>
    /// Every result passes through Sanitized, so a degenerate rect falls back to the whole image.
    /// </summary>
    static ImageCrop Make(double x, double y, double w, double h, double pixelWidth, double pixelHeight) =>
        new ImageCrop(x / pixelWidth, y / pixelHeight, (x + w) / pixelWidth, (y + h) / pixelHeight).Sanitized();
}

/// <summary>
/// Local picture improvements: deterministic suggestions computed by pure
/// arithmetic over the BGRA buffer.
/// </summary>
public static class AutoEnhance
{
    /// <summary>Engine default level — the floor Suggest applies when the current level is lower.</summary>
    public const double DefaultSharpen = 0.25;

    /// <summary>
    /// Reads the subject's luminance histogram (the pixels with alpha ≥ 128) and
    /// returns adjusted controls: brightness and contrast from a capped stretch of
    /// the 0.5%–99.5% percentile span, and saturation nudged by the mean chroma.
    /// Unmeasurable input returns it unchanged. Sharpen is raised to at least the
    /// engine default, never derived from the image.
    /// </summary>
    public static ImageLook Suggest(byte[] bgra, ImageLook current)
    {
        // Percentiles instead of min/max so soft matte edges and noise do not
        // decide the ends; a sampling stride keeps large sources fast.
        var histogram = new int[256];
        long count = 0;
        double sum = 0, chroma = 0;
        // The stride is a whole number of pixels, so every sample starts on a pixel.
        int stride = Math.Max(1, bgra.Length / 4 / 250_000);
        for (int p = 0; p + 3 < bgra.Length; p += stride * 4)
        {
            if (bgra[p + 3] < 128) continue;
            // Rec. 601 luma weights in B, G, R byte order; the result is at most 255, a valid
            // histogram index.
            int luminance = (int)Math.Round(0.299 * bgra[p + 2] + 0.587 * bgra[p + 1] + 0.114 * bgra[p]);
            histogram[luminance]++;
            sum += luminance;
            // Near-black pixels (max ≤ 20) add no chroma, which avoids dividing by zero, but they
            // still count toward the average.
            if (Math.Max(bgra[p], Math.Max(bgra[p + 1], bgra[p + 2])) is byte max and > 20)
                chroma += (max - Math.Min(bgra[p], Math.Min(bgra[p + 1], bgra[p + 2]))) / (double)max;
            count++;
        }
        // Under 100 samples, such as an almost empty matte, the controls are returned unchanged.
        if (count < 100) return current;

        double Percentile(double fraction)
        {
            double target = fraction * count;
            long below = 0;
            for (int v = 0; v < 256; v++)
            {
                below += histogram[v];
                if (below >= target) return v / 255.0;
            }
            return 1;
        }

        double low = Percentile(0.005), high = Percentile(0.995), mean = sum / count / 255;
        double brightness = 0, contrast = 0;
        if (high - low >= 0.08)
        {
            // A linear stretch around mid-gray, capped at 1.8x; the mean is eased
            // halfway toward a target level, limited by the headroom at both ends.
            double stretch = Math.Clamp(1 / (high - low), 1.0, 1.8);
            // Eases the mean halfway toward 0.46; a mean of 0.3 gives a pivot of 0.38.
            double pivot = mean + (0.46 - mean) * 0.5;
            // brightLift is twice the room above the stretched high end and darkLift twice the
            // room below the stretched low end; together they bound the brightness shift.
            double brightLift = 2 * (1 - (stretch * (high - 0.5) + 0.5));
            double darkLift = -2 * (stretch * (low - 0.5) + 0.5);
            // Example: low 0.2, high 0.8 and mean 0.3 give a stretch of 1.67, which maps the span
            // exactly to 0 to 1, so both lifts and the brightness are 0.
            brightness = Math.Clamp(
                Math.Clamp((pivot - (stretch * (mean - 0.5) + 0.5)) * 2,
                    Math.Min(darkLift, 0), Math.Max(brightLift, 0)),
                -0.4, 0.4);
            // Maps a stretch of 1 to 0 and 1.8 to about 0.35.
            contrast = Math.Clamp(4 * Math.Atan(stretch) / Math.PI - 1,
                0, 0.5);
        }

        double meanChroma = chroma / count;
        // Mean chroma of 0.35 or more gives 1; lower chroma raises it, for example 0.1 gives 1.2,
        // capped at 1.25.
        double saturation = Math.Clamp(1 + (0.35 - meanChroma) * 0.8, 1, 1.25);
        return current with
        {
            Brightness = Math.Round(brightness, 3), Contrast = Math.Round(contrast, 3),
            Saturation = Math.Round(saturation, 3),
            // At least the engine's default level; an explicit higher level still wins.
            Sharpen = Math.Max(current.Sharpen, DefaultSharpen)
        };
    }
}
