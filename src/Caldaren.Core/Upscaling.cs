/*
 * Enlarges a BGRA image by 1, 2 or 4 with a model assumed to enlarge 4×. The image is cut into
 * 192-pixel tiles, and each is read with a 12-pixel margin, turned into normalised RGB planes and
 * passed to the caller's model delegate. Only the tile's own area of the 4× output is kept,
 * averaged down to the requested factor and written as BGRA. Alpha bypasses the model and is
 * rescaled bilinearly at the end. Fits and Suggest pick a factor that keeps the result under the
 * pixel limit.
 */
namespace Caldaren.Core;

/// <summary>
/// Kuvan suurentaminen koneoppimismallilla — todelliset uudet yksityiskohdat, ei venytystä.
/// </summary>
public static class Upscaling
{
    /// <summary>Mallin oma suurennoskerroin.</summary>
    public const int ModelScale = 4;
    /// <summary>Kuva käsitellään palasissa, joiden ympärillä on saumavara.</summary>
    public const int TileSize = 192;
    /// <summary>
    /// The margin gives the model context across tile borders and is cropped away again after the
    /// model runs.
    /// </summary>
    public const int TilePadding = 12;
    /// <summary>Tuloskuvan pinta-alan yläraja.</summary>
    public const long MaxOutputPixels = 64_000_000;

    /// <summary>Kerroin mahtuu rajan sisään.</summary>
    public static bool Fits(int width, int height, int factor) => (long)width * factor * height * factor <= MaxOutputPixels;

    /// <summary>
    /// Pienin rajaan mahtuva kerroin, jolla tarkkuus nousee tavoitteeseen; muuten suurin rajaan mahtuva.
    /// `null`, kun suurennos ei mahdu enää.
    /// </summary>
    public static int? Suggest(int width, int height, double dpi, double targetDpi)
    {
        // Example: 4000×4000 fits 2× (64,000,000 pixels, exactly the limit) but not 4×, so fits is
        // [2].
        var fits = Factors.Where(f => Fits(width, height, f)).ToList();
        if (fits.Count == 0) return null;
        // Factors is ascending, so the first match is the smallest factor reaching targetDpi and
        // fits[^1] is the largest that fits. With fits [2], 150 dpi and a target of 300, the
        // result is 2, and at 72 dpi it falls back to 2 as well.
        return fits.FirstOrDefault(f => dpi * f >= targetDpi, fits[^1]);
    }

    public static IReadOnlyList<int> Factors { get; } = [2, 4];

    /// <summary>
    /// <paramref name="model"/> saa R,G,B-tasot väleillä 0–1 (row-major, `width·height` kutakin) ja palauttaa 4×-kuvan.
    /// </summary>
    public static BgraImage Upscale(BgraImage source, int factor, Func<float[], int, int, float[]> model,
                                     IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (factor is not (1 or 2 or 4)) throw new ArgumentOutOfRangeException(nameof(factor));
        var width = source.Width;
        var height = source.Height;
        var outW = width * factor;
        var outH = height * factor;
        var result = new byte[(long)outW * outH * 4];
        // Model output pixels per axis that average into one result pixel: 4 for factor 1, 2 for
        // factor 2, 1 for factor 4.
        var scale = ModelScale / factor;
        // Ceiling division used only for progress; a 500-pixel-wide image gives 3 tile columns.
        var tilesX = (width + TileSize - 1) / TileSize;
        var tilesY = (height + TileSize - 1) / TileSize;
        var done = 0;
        for (var ty = 0; ty < height; ty += TileSize)
            for (var tx = 0; tx < width; tx += TileSize)
            {
                ct.ThrowIfCancellationRequested();
                var right = Math.Min(tx + TileSize, width);
                var bottom = Math.Min(ty + TileSize, height);
                // Near image edges the margin is clipped, so padded tiles vary in size and the
                // model must accept any width and height.
                var left = Math.Max(0, tx - TilePadding);
                var top = Math.Max(0, ty - TilePadding);
                var padRight = Math.Min(width, right + TilePadding);
                var padBottom = Math.Min(height, bottom + TilePadding);
                var tw = padRight - left;
                var th = padBottom - top;
                var input = new float[3 * tw * th];
                var plane = tw * th;
                for (var y = 0; y < th; y++)
                {
                    // Source pixels are BGRA bytes, so R sits at offset 2 and B at 0 of each
                    // 4-byte pixel.
                    var i = ((top + y) * width + left) * 4;
                    for (var x = 0; x < tw; x++)
                    {
                        var p = i + x * 4;
                        var o = y * tw + x;
                        input[o] = source.Pixels[p + 2] / 255f;        // R
                        input[plane + o] = source.Pixels[p + 1] / 255f; // G
                        input[2 * plane + o] = source.Pixels[p] / 255f; // B
                    }
                }

                var output = model(input, tw, th);
                var outTW = tw * ModelScale;
                var planeO = outTW * th * ModelScale;
                // Rejects a model result that is not exactly three planes of 4× the padded tile.
                if (output.Length != 3 * planeO) throw new InvalidDataException("Malli palautti väärän kokoisen tuloksen.");
                var n = scale * scale;
                // Only the unpadded tile area is written, in result coordinates, so the margins
                // never reach the result.
                for (var oy = ty * factor; oy < bottom * factor; oy++)
                    for (var ox = tx * factor; ox < right * factor; ox++)
                    {
                        // Position in the model output. For example, factor 2, left 180 and ox 384
                        // give sx = (384 − 360) × 2 = 48, which is padded-tile column 12 times 4.
                        var sy = (oy - top * factor) * scale;
                        var sx = (ox - left * factor) * scale;
                        // Mallin 4×-tuloksesta otetaan scale×scale-alueen keskiarvo pyydettyä kerrointa varten.
                        float r = 0, g = 0, b = 0;
                        for (var dy = 0; dy < scale; dy++)
                            for (var dx = 0; dx < scale; dx++)
                            {
                                var i = (sy + dy) * outTW + sx + dx;
                                r += output[i];
                                g += output[planeO + i];
                                b += output[2 * planeO + i];
                            }
                        var p = ((long)oy * outW + ox) * 4;
                        result[p] = ToByte(b / n);
                        result[p + 1] = ToByte(g / n);
                        result[p + 2] = ToByte(r / n);
                        // Opaque by default; ScaleAlpha overwrites this byte only when the source
                        // has alpha.
                        result[p + 3] = 255;
                    }

                // Reported after each tile as the fraction of all tiles finished, ending at 1.
                if (progress is not null) progress.Report(++done / (double)(tilesX * tilesY));
            }
        if (source.HasAlpha) ScaleAlpha(source, result, outW, outH);
        return new BgraImage(result, outW, outH);
    }

    /// <summary>
    /// Model values outside 0–1 are clamped to 0 or 255 rather than wrapping around.
    /// </summary>
    static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v * 255f), 0, 255);

    /// <summary>
    /// Alfakanava, jota malli ei käsittele, suurennetaan bilineaarisesti.
    /// </summary>
    static void ScaleAlpha(BgraImage source, byte[] result, int outW, int outH)
    {
        var width = source.Width;
        var height = source.Height;
        double Alpha(int px, int py) => source.Pixels[(py * width + px) * 4 + 3];
        var xScale = (double)width / outW;
        var yScale = (double)height / outH;
        for (var oy = 0; oy < outH; oy++)
        {
            // Half-pixel-centred mapping clamped to the image. At factor 2, row 0 maps to −0.25
            // and is clamped to 0, while row 1 maps to 0.25, between source rows 0 and 1.
            var srcY = Math.Clamp((oy + 0.5) * yScale - 0.5, 0, height - 1);
            var y0 = (int)srcY;
            // On the last row y1 equals y0, so the edge row is simply repeated.
            var y1 = Math.Min(y0 + 1, height - 1);
            var fy = srcY - y0;
            for (var ox = 0; ox < outW; ox++)
            {
                var srcX = Math.Clamp((ox + 0.5) * xScale - 0.5, 0, width - 1);
                var x0 = (int)srcX;
                var x1 = Math.Min(x0 + 1, width - 1);
                var fx = srcX - x0;
                var top = Alpha(x0, y0) + (Alpha(x1, y0) - Alpha(x0, y0)) * fx;
                var bottom = Alpha(x0, y1) + (Alpha(x1, y1) - Alpha(x0, y1)) * fx;
                result[((long)oy * outW + ox) * 4 + 3] = (byte)Math.Round(top + (bottom - top) * fy);
            }
        }
    }
}
