namespace Caldaren.Core;

/// <summary>
/// Background removal with an IS-Net ONNX matting model. The model sees the FULL frame and returns a soft
/// subject mask (hair/fur/foliage included) rather than a binary silhouette.
/// </summary>
public static class BackgroundRemoval
{
    /// <summary>
    /// The tensor shape in OnnxMatting.Run is built from this value, so it has to match the model's
    /// fixed input size.
    /// </summary>
    public const int ModelSize = 1024; // IS-Net input (NCHW, 3 × 1024 × 1024)

    // ImageNet normalization used by the IS-Net preprocessing.
    static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>
    /// Produces the IS-Net input tensor: transparency is composited onto white as
    /// rgb * a + (1 - a), then each channel is resized to the model size and normalized.
    /// </summary>
    public static float[] Prepare(BgraImage image)
    {
        int w = image.Width, h = image.Height;
        var rgbFloats = new float[3][];
        for (int ch = 0; ch < 3; ch++) rgbFloats[ch] = new float[w * h];

        for (int i = 0; i < w * h; i++)
        {
            // Fully transparent pixels become white in every channel (a = 0 gives 1.0), whatever
            // color bytes they hold.
            float a = image.Pixels[i * 4 + 3] / 255f;
            float invA = 1 - a;
            rgbFloats[0][i] = (image.Pixels[i * 4 + 2] / 255f) * a + invA;
            rgbFloats[1][i] = (image.Pixels[i * 4 + 1] / 255f) * a + invA;
            rgbFloats[2][i] = (image.Pixels[i * 4 + 0] / 255f) * a + invA;
        }

        // Planar layout: channel ch starts at ch × 1024 × 1024. The frame is stretched to the
        // square, so its aspect is not kept.
        var result = new float[3 * ModelSize * ModelSize];
        for (int ch = 0; ch < 3; ch++)
        {
            var resized = Resize(rgbFloats[ch], w, h, ModelSize, ModelSize);
            for (int i = 0; i < ModelSize * ModelSize; i++)
                result[ch * ModelSize * ModelSize + i] = (resized[i] - Mean[ch]) / Std[ch];
        }
        return result;
    }

    public static float[] Sigmoid(float[] logits)
    {
        var mask = new float[logits.Length];
        // Large negative logits overflow Exp to infinity and give exactly 0, so the mask holds no
        // NaN.
        for (int i = 0; i < logits.Length; i++) mask[i] = 1 / (1 + MathF.Exp(-logits[i]));
        return mask;
    }

    /// <summary>
    /// Separable normalized tent resampling: bilinear when upscaling, a widened
    /// antialiasing kernel when downscaling.
    /// </summary>
    public static float[] Resize(float[] source, int width, int height, int newWidth, int newHeight) =>
        ResizeAxis(ResizeAxis(source, width, height, newWidth, horizontal: true), newWidth, height, newHeight, horizontal: false);

    static float[] ResizeAxis(float[] source, int width, int height, int newLength, bool horizontal)
    {
        int length = horizontal ? width : height;
        int lines = horizontal ? height : width;
        int outWidth = horizontal ? newLength : width;
        var result = new float[outWidth * (horizontal ? height : newLength)];
        // Returns a copy even when no resampling is needed, so callers can change the result
        // without touching the source.
        if (newLength == length)
        {
            Array.Copy(source, result, source.Length);
            return result;
        }

        double scale = (double)length / newLength;
        // Example: 4000 → 1024 gives scale ≈ 3.9, so the kernel spans ±3.9 source pixels;
        // upscaling keeps radius 1, which is plain linear interpolation.
        double radius = Math.Max(1.0, scale); // bilinear when upscaling; antialiased kernel when minifying
        var starts = new int[newLength];
        var weights = new float[newLength][];
        for (int i = 0; i < newLength; i++)
        {
            // Pixel centers sit at +0.5 in both grids, which keeps the image aligned instead of
            // shifted by half a pixel.
            double center = (i + 0.5) * scale;
            int first = Math.Max(0, (int)Math.Floor(center - radius));
            int last = Math.Min(length - 1, (int)Math.Ceiling(center + radius));
            var values = new float[last - first + 1];
            double sum = 0;
            for (int x = first; x <= last; x++)
            {
                double w = Math.Max(0, 1 - Math.Abs(x + 0.5 - center) / radius);
                values[x - first] = (float)w;
                sum += w;
            }
            if (sum <= 0)
            {
                first = Math.Clamp((int)center, 0, length - 1);
                values = [1];
                sum = 1;
            }
            // Weights sum to 1, so samples near the ends with a truncated kernel keep the same
            // level.
            for (int j = 0; j < values.Length; j++) values[j] /= (float)sum;
            starts[i] = first;
            weights[i] = values;
        }

        System.Threading.Tasks.Parallel.For(0, lines, line =>
        {
            for (int i = 0; i < newLength; i++)
            {
                var values = weights[i];
                float sum = 0;
                for (int j = 0; j < values.Length; j++)
                {
                    int x = starts[i] + j;
                    sum += values[j] * source[horizontal ? line * width + x : x * width + line];
                }
                result[horizontal ? line * newLength + i : i * width + line] = sum;
            }
        });
        return result;
    }

    /// <summary>
    /// Full-size alpha from IS-Net's soft mask. Threshold/Softness map the raw detection to an
    /// editable matte, then Grow/Feather adjust the edge only.
    /// </summary>
    public static byte[] Alpha(float[] mask, int maskWidth, int maskHeight,
        int width, int height, MattingOptions options, double pixelScale = 1)
    {
        options = options.Sanitized();
        var values = Resize(mask, maskWidth, maskHeight, width, height);
        float threshold = (float)options.Threshold;
        float softness = (float)options.Softness;
        // Threshold maps to 0.5 and softness scales the slope. Example: threshold 0.3 and softness
        // 0.5 send mask 0.3 to 0.5 and 0.55 to 1. The defaults (0.5, 1) leave the mask unchanged.
        for (int i = 0; i < values.Length; i++)
            values[i] = Math.Clamp((values[i] - threshold) / softness + 0.5f, 0, 1);

        // GrowPx and FeatherPx are in working pixels; pixelScale converts them to this
        // output's pixel density so the visible edge movement matches every size.
        int grow = (int)Math.Round(Math.Abs(options.GrowPx) * pixelScale);
        // The sign picks the filter: positive grows by local max, negative erodes by local min.
        // Amounts under half a pixel after scaling round to no change.
        if (grow > 0) MinMax(values, width, height, grow, options.GrowPx > 0);
        int feather = (int)Math.Round(options.FeatherPx * pixelScale);
        if (feather > 0)
        {
            // Two box passes approximate a tent. Feather 1 still blurs with radius 1, feather 3
            // also gives radius 1, and 4 gives 2.
            int r = Math.Max(1, feather / 2);
            BoxBlur(values, width, height, r); BoxBlur(values, width, height, r);
        }

        var alpha = new byte[values.Length];
        for (int i = 0; i < values.Length; i++)
            alpha[i] = (byte)Math.Round(Math.Clamp(values[i], 0, 1) * 255);
        return alpha;
    }

    // Separable max/min filter. Grow = local max, Shrink = local min.
    static void MinMax(float[] a, int width, int height, int r, bool max)
    {
        // Rows are written to temp first so the column pass reads finished row results; together
        // they cover a (2r+1)² square.
        var temp = new float[a.Length];
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                float best = a[y * width + x];
                for (int k = Math.Max(0, x - r); k <= Math.Min(width - 1, x + r); k++)
                    best = max ? Math.Max(best, a[y * width + k]) : Math.Min(best, a[y * width + k]);
                temp[y * width + x] = best;
            }
        });
        System.Threading.Tasks.Parallel.For(0, width, x =>
        {
            for (int y = 0; y < height; y++)
            {
                float best = temp[y * width + x];
                for (int k = Math.Max(0, y - r); k <= Math.Min(height - 1, y + r); k++)
                    best = max ? Math.Max(best, temp[k * width + x]) : Math.Min(best, temp[k * width + x]);
                a[y * width + x] = best;
            }
        });
    }

    static void BoxBlur(float[] a, int width, int height, int r)
    {
        var temp = new float[a.Length];
        // Rows horizontally, then columns vertically.
        System.Threading.Tasks.Parallel.For(0, height, y => BlurLine(a, temp, y * width, 1, width, r));
        System.Threading.Tasks.Parallel.For(0, width, x => BlurLine(temp, a, x, width, height, r));
    }

    // Rolling-sum box filter, O(n) per line; the window shrinks at the line ends.
    static void BlurLine(float[] source, float[] target, int offset, int step, int length, int r)
    {
        double sum = 0;
        int count = 0;
        // Preloads the window for position 0. Count tracks the real taps, so the line ends average
        // fewer samples instead of padding.
        for (int j = 0; j < Math.Min(length, r + 1); j++) { sum += source[offset + j * step]; count++; }
        for (int i = 0; i < length; i++)
        {
            target[offset + i * step] = (float)(sum / count);
            // Slides the window to i + 1: sample i + r + 1 enters and i − r leaves.
            int add = i + r + 1, drop = i - r;
            if (add < length) { sum += source[offset + add * step]; count++; }
            if (drop >= 0) { sum -= source[offset + drop * step]; count--; }
        }
    }

    /// <summary>Applies the alpha; when a background color is given, composites onto it (opaque).</summary>
    public static BgraImage Apply(BgraImage source, byte[] alpha, uint? background = null)
    {
        var pixels = new byte[source.Pixels.Length];
        byte br = 0, bg = 0, bb = 0;
        if (background is { } c)
        {
            // The color is read as 0xRRGGBB; bits above the low 24 are ignored.
            bb = (byte)c;
            bg = (byte)(c >> 8);
            br = (byte)(c >> 16);
        }
        for (int i = 0; i < alpha.Length; i++)
        {
            int p = i * 4;
            // Multiply alpha by original coverage, in BGRA byte order.
            int a = alpha[i] * source.Pixels[p + 3] / 255;
            if (background is null)
            {
                pixels[p] = source.Pixels[p]; pixels[p + 1] = source.Pixels[p + 1];
                pixels[p + 2] = source.Pixels[p + 2]; pixels[p + 3] = (byte)a;
            }
            else
            {
                pixels[p] = (byte)((source.Pixels[p] * a + bb * (255 - a) + 127) / 255);
                pixels[p + 1] = (byte)((source.Pixels[p + 1] * a + bg * (255 - a) + 127) / 255);
                pixels[p + 2] = (byte)((source.Pixels[p + 2] * a + br * (255 - a) + 127) / 255);
                pixels[p + 3] = 255;
            }
        }
        return new BgraImage(pixels, source.Width, source.Height);
    }

    /// <summary>Bounding box (x, y, width, height) of pixels with alpha above the threshold, or null if empty.</summary>
    public static (int X, int Y, int Width, int Height)? SubjectBounds(byte[] alpha, int width, int height, byte threshold = 24)
    {
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (alpha[y * width + x] >= threshold)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        return maxX < 0 ? null : (minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>A heuristic sanity check for the matting result: fraction of pixels classified as subject (alpha ≥ 128).</summary>
    public static double Coverage(byte[] alpha) =>
        alpha.Length == 0 ? 0 : (double)alpha.Count(a => a >= 128) / alpha.Length;
}
