using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Caldaren.Core;

/// <summary>
/// Per-text shade, gloss, rim and shadow, computed from the coverage mask.
/// </summary>
public static class TextEffects
{
    /// <summary>Blend a solid colour (B, G, R in the low bytes) over the accumulated pixel.</summary>
    private static Vector4 Over(Vector4 destination, uint color, float alpha)
    {
        // The colour's top byte is not read here. Channels come out premultiplied on 0–255, and W
        // is coverage on 0–1.
        var inverse = 1f - alpha;
        return new Vector4(
            (color & 0xFF) * alpha + destination.X * inverse,
            (color >> 8 & 0xFF) * alpha + destination.Y * inverse,
            (color >> 16 & 0xFF) * alpha + destination.Z * inverse,
            alpha + destination.W * inverse);
    }

    /// <summary>Blend a premultiplied BGRA pixel, scaled, over the accumulated pixel.</summary>
    private static Vector4 Over(Vector4 destination, byte[] source, int index, float scale)
    {
        var alpha = source[index + 3] / 255f * scale;
        var inverse = 1f - alpha;
        return new Vector4(
            source[index] * scale + destination.X * inverse,
            source[index + 1] * scale + destination.Y * inverse,
            source[index + 2] * scale + destination.Z * inverse,
            alpha + destination.W * inverse);
    }

    /// <summary>
    /// Distance of each fill pixel from the nearest pixel outside the fill
    /// (area border included), in pixels — from the squared Euclidean
    /// distance transform of the inverted mask.
    /// </summary>
    public static float[] InsideDistance(byte[] mask, int width, int height)
    {
        // A one-pixel zero border makes the area's edge count as outside, so a filled pixel in
        // column 0 gets distance 1.
        int w = width + 2, h = height + 2;
        var grid = new float[w * h];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                grid[(y + 1) * w + x + 1] = mask[y * width + x] >= 128 ? 1e12f : 0f;

        // Columns first, then rows: the squared distance is separable, and each line writes only
        // its own cells, so the lines run in parallel.
        Parallel.For(0, w, x => Transform1D(grid, x, w, h));
        Parallel.For(0, h, y => Transform1D(grid, y * w, 1, w));

        var result = new float[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                result[y * width + x] = MathF.Sqrt(grid[(y + 1) * w + x + 1]);
        return result;
    }

    /// <summary>1D squared Euclidean distance transform (Felzenszwalb–Huttenlocher).</summary>
    private static void Transform1D(float[] grid, int start, int stride, int count)
    {
        // The line is copied out because results are written back into the same cells while the
        // envelope still reads the originals. Double keeps the 1e12 seeds from swamping small
        // differences.
        var line = new double[count];
        var sites = new int[count];
        var bounds = new double[count + 1];
        for (var i = 0; i < count; i++)
            line[i] = grid[start + i * stride];

        var j = 0;
        bounds[0] = double.NegativeInfinity;
        bounds[1] = double.PositiveInfinity;
        for (var q = 1; q < count; q++)
        {
            double cross;
            while (true)
            {
                cross = (line[q] + (double)q * q - (line[sites[j]] + (double)sites[j] * sites[j]))
                    / (2.0 * q - 2.0 * sites[j]);
                if (cross > bounds[j] || j == 0) break;
                j--;
            }

            j++;
            sites[j] = q;
            bounds[j] = cross;
            bounds[j + 1] = double.PositiveInfinity;
        }

        j = 0;
        for (var q = 0; q < count; q++)
        {
            while (bounds[j + 1] < q)
                j++;
            var d = q - sites[j];
            grid[start + q * stride] = (float)((double)d * d + line[sites[j]]);
        }
    }

    /// <summary>
    /// Three passes of a running-mean box blur approximate a Gaussian of
    /// the given radius while keeping the cost linear in the radius.
    /// </summary>
    public static void Blur(float[] data, int width, int height, int radius)
    {
        if (radius <= 0)
            return;

        for (var pass = 0; pass < 3; pass++)
        {
            Parallel.For(0, height, y => BoxLine(data, y * width, 1, width, radius));
            Parallel.For(0, width, x => BoxLine(data, x, width, height, radius));
        }
    }

    private static void BoxLine(float[] data, int start, int stride, int count, int radius)
    {
        var line = new float[count];
        for (var i = 0; i < count; i++)
            line[i] = data[start + i * stride];

        float sum = 0;
        // Samples beyond either end count as zero, but the divisor stays the full window, so
        // values fade near the borders. With radius 2, the first pixel sums indices 0 to 2 and
        // divides by 5.
        for (var i = 0; i <= Math.Min(radius, count - 1); i++)
            sum += line[i];
        var window = 2 * radius + 1;
        for (var i = 0; i < count; i++)
        {
            data[start + i * stride] = sum / window;
            if (i + radius + 1 < count) sum += line[i + radius + 1];
            if (i - radius >= 0) sum -= line[i - radius];
        }
    }

    private static (float[] Distance, float[] Surface) Surface(byte[] mask, int width, int height, float size)
    {
        var distance = InsideDistance(mask, width, height);
        var surface = new float[width * height];
        for (var i = 0; i < surface.Length; i++)
        {
            // A quarter circle: vertical at the edge, flat at the apex —
            // the surface normal turns the full way.
            var v = Math.Min(1f, distance[i] / size);
            var inverse = 1f - v;
            surface[i] = size * 0.8f * MathF.Sqrt(1f - inverse * inverse);
        }

        // The radius is 0, leaving the surface unblurred, for sizes below about 4.2.
        Blur(surface, width, height, (int)Math.Round(size * 0.12));
        return (distance, surface);
    }

    /// <summary>
    /// Refract or reflect the backdrop into the fill, in place. Refraction
    /// bends the backdrop's channels along the surface slope (blurring them
    /// when asked); reflection mirrors them across the top edge.
    /// </summary>
    public static void ApplyBackdrop(byte[] fill, byte[] mask, byte[] backdrop, int width, int height,
        double bevelPixels, BackdropMode mode, double strength, double blurPixels, double refractionPixels)
    {
        if (mode == BackdropMode.None)
            return;

        var (_, surface) = Surface(mask, width, height, (float)Math.Max(1, bevelPixels));

        var channels = new float[3][];
        for (var channel = 0; channel < 3; channel++)
        {
            var data = channels[channel] = new float[width * height];
            for (var i = 0; i < data.Length; i++)
                data[i] = backdrop[i * 4 + channel];
            var radius = (int)Math.Round(blurPixels);
            if (radius > 0)
            {
                // Coverage-normalised blur: the image borders do not darken.
                var coverage = new float[width * height];
                Array.Fill(coverage, 1f);
                Blur(data, width, height, radius);
                Blur(coverage, width, height, radius);
                for (var i = 0; i < data.Length; i++)
                    data[i] /= Math.Max(0.001f, coverage[i]);
            }
        }

        var amount = (float)Math.Clamp(strength, 0, 1);
        float refraction = (float)refractionPixels;
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                var coverage = fill[index * 4 + 3];
                if (coverage == 0)
                    continue;

                // Central difference of the surface height, clamped at the image edges. Slopes are
                // capped at 1.5 and scaled into −1 to 1.
                var dx = (surface[y * width + Math.Min(width - 1, x + 1)] - surface[y * width + Math.Max(0, x - 1)]) / 2;
                var dy = (surface[Math.Min(height - 1, y + 1) * width + x] - surface[Math.Max(0, y - 1) * width + x]) / 2;
                var nx = Math.Clamp(dx, -1.5f, 1.5f) / 1.5f;
                var ny = Math.Clamp(dy, -1.5f, 1.5f) / 1.5f;

                int sx, sy;
                if (mode == BackdropMode.Glass)
                {
                    // The local tilt bends the backdrop along the slope.
                    sx = (int)(x + nx * refraction);
                    sy = (int)(y + ny * refraction);
                }
                else
                {
                    // Mirrored across the top edge, with the surface slope
                    // pulling the reflection along it.
                    sx = (int)(x - nx * refraction * 3f);
                    sy = (int)((height - 1 - y) - ny * refraction * 3f);
                }

                var source = Math.Clamp(sy, 0, height - 1) * width + Math.Clamp(sx, 0, width - 1);
                var alpha = coverage / 255f;
                for (var channel = 0; channel < 3; channel++)
                {
                    // Work on the straight fill value, then premultiply
                    // again by the text's own coverage.
                    var straight = fill[index * 4 + channel] / alpha;
                    var backdropValue = channels[channel][source];
                    var blended = mode == BackdropMode.Glass
                        ? straight * (1f - amount) + backdropValue * (straight / 255f * 0.5f + 0.5f) * 1.08f * amount
                        : straight * (1f - amount) + Math.Min(255f, backdropValue * straight / 255f * 1.4f) * amount;
                    fill[index * 4 + channel] = (byte)Math.Clamp(blended * alpha, 0, 255);
                }
            }
        });
    }

    public static void ApplyBevel(byte[] fill, byte[] mask, int width, int height, double bevelPixels, TextBevel bevel)
    {
        var size = (float)Math.Max(1, bevelPixels);
        var (distance, surface) = Surface(mask, width, height, size);

        var angle = bevel.LightAngle * Math.PI / 180;
        // The light sits 45° above the plane: the horizontal part is scaled by 0.7071, and the
        // vertical part is 0.7071.
        float lx = (float)(Math.Cos(angle) * 0.7071), ly = (float)(Math.Sin(angle) * 0.7071);
        // Blinn half vector: light direction plus the view direction.
        float length = MathF.Sqrt(lx * lx + ly * ly + 2.91419f);
        float hx = lx / length, hy = ly / length, hz = 1.7071f / length;

        float gloss = (float)bevel.Gloss, edge = (float)bevel.Edge, edgeSize = Math.Max(1.2f, size * 0.3f);
        float edgeBlue = bevel.EdgeColor & 0xFF;
        float edgeGreen = bevel.EdgeColor >> 8 & 0xFF;
        float edgeRed = bevel.EdgeColor >> 16 & 0xFF;

        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                var coverage = fill[index * 4 + 3];
                if (coverage == 0)
                    continue;

                var dx = (surface[y * width + Math.Min(width - 1, x + 1)] - surface[y * width + Math.Max(0, x - 1)]) / 2;
                var dy = (surface[Math.Min(height - 1, y + 1) * width + x] - surface[Math.Max(0, y - 1) * width + x]) / 2;
                var normalLength = MathF.Sqrt(dx * dx + dy * dy + 1);
                var nx = -dx / normalLength;
                var ny = -dy / normalLength;
                var nz = 1 / normalLength;

                // Divided by 0.7071 so a flat face scores 1 and keeps its full colour; faces
                // turned away drop to 0.45.
                var diffuse = Math.Max(0, nx * lx + ny * ly + nz * 0.7071f) / 0.7071f;
                var shade = 0.45f + 0.55f * diffuse;

                // Blinn-Phong gloss, less what a flat face would catch, plus
                // a reflection on the slopes facing away from the light.
                var spec = MathF.Pow(Math.Max(0, nx * hx + ny * hy + nz * hz), 24);
                // A flat face's normal is (0, 0, 1), which gives exactly hz. Subtracting that
                // highlight leaves flat tops without shine.
                var flatSpec = MathF.Pow(hz, 24);
                var reflect = MathF.Pow(Math.Max(0, -(nx * lx + ny * ly) * 1.4f), 3);

                var shine = Math.Min(1, gloss * (Math.Max(0, spec - flatSpec) * 1.1f + reflect * 0.45f));

                // The rim is full within half a pixel of the edge and gone at 0.5 + edgeSize. At
                // size 10 that is 3.5 pixels.
                var rim = edge * Math.Clamp(1 - (distance[index] - 0.5f) / edgeSize, 0, 1);

                var alpha = coverage / 255f;
                fill[index * 4] = (byte)Blend(fill[index * 4], edgeBlue, shade, shine, rim, alpha);
                fill[index * 4 + 1] = (byte)Blend(fill[index * 4 + 1], edgeGreen, shade, shine, rim, alpha);
                fill[index * 4 + 2] = (byte)Blend(fill[index * 4 + 2], edgeRed, shade, shine, rim, alpha);
            }
        });
    }

    private static float Blend(byte premultiplied, float edgeColor, float shade, float shine, float rim, float alpha)
    {
        // Callers skip zero coverage, so alpha is above zero here. The order is: shade, cap at
        // 255, lift toward white by shine, pull toward the edge colour by rim, then premultiply
        // again.
        var straight = premultiplied / alpha * shade;
        straight = Math.Min(255, straight);
        straight += (255 - straight) * shine;
        straight += (edgeColor - straight) * rim;
        return Math.Clamp(straight * alpha, 0, 255);
    }

    /// <summary>
    /// Composite the drop shadow below the fill, in one pass.
    /// <paramref name="fillOpacity"/> scales the text; <paramref name="opacity"/>
    /// the whole item, shadow included.
    /// </summary>
    /// <param name="outline">
    /// Optional outline layer drawn under the fill. A pixel's coverage for
    /// the shadow and halo is the stronger of the fill and the outline.
    /// </param>
    /// <param name="glow">
    /// A halo spread into the backdrop around the text — its glyph coverage
    /// blurred — under the fill, so the ink stays crisp on top.
    /// </param>
    /// <param name="top">
    /// Optional layer drawn over the fill.
    /// </param>
    public static byte[] Compose(byte[] fill, int width, int height, TextShadow shadow,
        double dx, double dy, double blurPixels, double fillOpacity, double opacity,
        byte[]? outline = null, TextGlow? glow = null, double glowPixels = 0,
        byte[]? top = null)
    {
        // Coverage of the fill and the outline together.
        float Coverage(int i)
        {
            var coverage = fill[i * 4 + 3];
            return Math.Max(coverage, outline is null ? 0 : outline[i * 4 + 3]) / 255f;
        }

        float[]? cast = null;
        if (shadow.Enabled)
        {
            cast = new float[width * height];
            int offsetX = (int)Math.Round(dx), offsetY = (int)Math.Round(dy);
            // The colour's top byte and the opacity together set the strength, because Over reads
            // only the low three bytes.
            var strength = (float)(Math.Clamp(shadow.Opacity, 0, 1) * (shadow.Color >> 24) / 255.0);
            // Only pixels whose source, shifted back by the offset, lies inside the image are
            // filled; the rest stay zero.
            for (var y = Math.Max(0, offsetY); y < Math.Min(height, height + offsetY); y++)
                for (var x = Math.Max(0, offsetX); x < Math.Min(width, width + offsetX); x++)
                    cast[y * width + x] = Coverage((y - offsetY) * width + x - offsetX) * strength;
            Blur(cast, width, height, (int)Math.Round(blurPixels / 2));
        }

        // The halo: the text's coverage blurred both sides, so it reads as
        // light spread into the backdrop and fades to nothing at the edges
        // instead of cutting off against them.
        float[]? halo = null;
        if (glow is { Enabled: true })
        {
            halo = new float[width * height];
            for (var i = 0; i < halo.Length; i++)
                halo[i] = Coverage(i);
            // The radius is a third of glowPixels, at least 1. Scaling by 2.2 and capping at 1
            // keeps the halo solid near the glyphs before strength fades it.
            Blur(halo, width, height, Math.Max(1, (int)Math.Round(glowPixels / 3)));
            var strength = (float)Math.Clamp(glow.Strength, 0, 1);
            for (var i = 0; i < halo.Length; i++)
                halo[i] = Math.Min(1, halo[i] * 2.2f) * strength;
        }

        var result = new byte[fill.Length];
        float f = (float)Math.Clamp(fillOpacity, 0, 1), o = (float)Math.Clamp(opacity, 0, 1);
        var glowColor = glow?.Color ?? 0u;
        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                var accumulated = default(Vector4);
                // Layers go bottom to top: shadow, halo, outline, fill, top. Only the fill takes
                // fillOpacity.
                if (cast is not null)
                    accumulated = Over(accumulated, shadow.Color, cast[y * width + x]);
                if (halo is not null)
                    accumulated = Over(accumulated, glowColor, halo[y * width + x]);
                if (outline is not null)
                    accumulated = Over(accumulated, outline, i, 1f);
                accumulated = Over(accumulated, fill, i, f);
                if (top is not null)
                    accumulated = Over(accumulated, top, i, 1f);
                // Opacity fades the whole item, drop shadow and halo
                // included.
                result[i] = (byte)MathF.Min(255, accumulated.X * o + 0.5f);
                result[i + 1] = (byte)MathF.Min(255, accumulated.Y * o + 0.5f);
                result[i + 2] = (byte)MathF.Min(255, accumulated.Z * o + 0.5f);
                // Accumulated alpha is on 0–1, so only it is scaled by 255. The + 0.5 rounds to
                // nearest on every channel.
                result[i + 3] = (byte)MathF.Min(255, accumulated.W * o * 255 + 0.5f);
            }
        });
        return result;
    }
}
