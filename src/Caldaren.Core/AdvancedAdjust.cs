namespace Caldaren.Core;

/// <summary>
/// Lisäsäätöjen pikselityö BGRA32-taulukolle paikallaan. Neutraali säätö ei koske pikseleihin,
/// eikä alfakanavaa muuteta koskaan.
/// </summary>
public static class AdvancedAdjust
{
    /// <summary>
    /// Levels, gamma, the curves and white balance are folded into one table per channel; shadows,
    /// highlights and the colour bands need the whole pixel and run after it.
    /// </summary>
    public static void ApplyTones(byte[] bgra, AdvancedLook look)
    {
        if (look.HasLevels || look.HasCurves || look.HasBalance)
        {
            byte[] red = Table(look, look.CurveRed, 1 + 0.2 * look.Temperature + 0.1 * look.Tint);
            byte[] green = Table(look, look.CurveGreen, 1 - 0.2 * look.Tint);
            byte[] blue = Table(look, look.CurveBlue, 1 - 0.2 * look.Temperature + 0.1 * look.Tint);
            for (int i = 0; i + 3 < bgra.Length; i += 4)
            {
                bgra[i] = blue[bgra[i]];
                bgra[i + 1] = green[bgra[i + 1]];
                bgra[i + 2] = red[bgra[i + 2]];
            }
        }
        if (look.HasToneBands) ApplyToneBands(bgra, look.Shadows, look.Highlights);
        if (look.HasHsl) ApplyHsl(bgra, look.Hsl);
    }

    private static byte[] Table(AdvancedLook look, ToneCurve channel, double gain)
    {
        var table = new byte[256];
        // A white point at or below the black point would divide by zero or turn the image over.
        double range = Math.Max(0.01, look.LevelsWhite - look.LevelsBlack);
        for (int v = 0; v < 256; v++)
        {
            double x = Math.Clamp((v / 255.0 - look.LevelsBlack) / range, 0, 1);
            x = Math.Pow(x, 1 / look.Gamma);
            x = look.CurveMaster.Evaluate(x);
            x = channel.Evaluate(x);
            table[v] = (byte)Math.Round(Math.Clamp(x * gain, 0, 1) * 255);
        }
        return table;
    }

    /// <summary>Shadows lift or deepen the dark tones, highlights the light ones, weighted by luminance.</summary>
    private static void ApplyToneBands(byte[] bgra, double shadows, double highlights)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            double l = (0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2]) / 255;
            double shift = (shadows * (1 - l) * (1 - l) + highlights * l * l) * 0.4 * 255;
            for (int c = 0; c < 3; c++)
                bgra[i + c] = (byte)Math.Round(Math.Clamp(bgra[i + c] + shift, 0, 255));
        }
    }

    private static void ApplyHsl(byte[] bgra, double[] hsl)
    {
        var hues = HslBands.Hues;
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            double r = bgra[i + 2] / 255.0, g = bgra[i + 1] / 255.0, b = bgra[i] / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double delta = max - min;
            // A grey pixel has no hue, so no band can claim it.
            if (delta <= 0) continue;
            double l = (max + min) / 2;
            double s = delta / (1 - Math.Abs(2 * l - 1));
            double h = max == r ? 60 * (((g - b) / delta + 6) % 6)
                : max == g ? 60 * ((b - r) / delta + 2) : 60 * ((r - g) / delta + 4);

            // Each band's weight falls linearly to zero at the neighbouring band's centre, so the
            // weights of the two bands around any hue add up to one.
            double dh = 0, ds = 0, dl = 0;
            for (int band = 0; band < hues.Length; band++)
            {
                double previous = hues[(band + hues.Length - 1) % hues.Length];
                double next = hues[(band + 1) % hues.Length];
                double d = ((h - hues[band]) % 360 + 540) % 360 - 180;
                double reach = d < 0 ? (hues[band] - previous + 360) % 360 : (next - hues[band] + 360) % 360;
                double w = Math.Max(0, 1 - Math.Abs(d) / reach);
                if (w == 0) continue;
                dh += w * hsl[band * 3];
                ds += w * hsl[band * 3 + 1];
                dl += w * hsl[band * 3 + 2];
            }
            if (dh == 0 && ds == 0 && dl == 0) continue;
            h = ((h + dh * 30) % 360 + 360) % 360;
            s = Math.Clamp(s * (1 + ds), 0, 1);
            // Lightness moves in proportion to saturation, so washed-out pixels stay near grey.
            l = Math.Clamp(l + dl * 0.5 * s * (dl > 0 ? 1 - l : l), 0, 1);

            double chroma = (1 - Math.Abs(2 * l - 1)) * s;
            double x = chroma * (1 - Math.Abs(h / 60 % 2 - 1)), m = l - chroma / 2;
            (r, g, b) = (int)(h / 60) switch
            {
                0 => (chroma, x, 0.0),
                1 => (x, chroma, 0.0),
                2 => (0.0, chroma, x),
                3 => (0.0, x, chroma),
                4 => (x, 0.0, chroma),
                _ => (chroma, 0.0, x),
            };
            bgra[i + 2] = (byte)Math.Round(Math.Clamp(r + m, 0, 1) * 255);
            bgra[i + 1] = (byte)Math.Round(Math.Clamp(g + m, 0, 1) * 255);
            bgra[i] = (byte)Math.Round(Math.Clamp(b + m, 0, 1) * 255);
        }
    }

    /// <summary>
    /// A positive amount darkens towards the edges, a negative one lightens towards white. The
    /// centre is untouched and the falloff is smooth out to the corners.
    /// </summary>
    public static void ApplyVignette(byte[] bgra, double amount, int width, int height)
    {
        if (amount == 0 || width <= 0 || height <= 0) return;
        double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
        double corner = Math.Sqrt(cx * cx + cy * cy);
        if (corner <= 0) return;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            if (i + 3 >= bgra.Length) return;
            double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / corner;
            // Smoothstep from a third of the way out, so the middle of the picture keeps its tones.
            double t = Math.Clamp((d - 0.33) / 0.67, 0, 1);
            double w = t * t * (3 - 2 * t) * Math.Abs(amount);
            for (int c = 0; c < 3; c++)
            {
                double v = bgra[i + c];
                bgra[i + c] = (byte)Math.Round(amount > 0 ? v * (1 - w) : v + (255 - v) * w);
            }
        }
    }

    /// <summary>
    /// Film grain: the same brightness noise on all three channels. The noise is a hash of the pixel
    /// index rather than a random generator, so the same look always renders the same picture.
    /// </summary>
    public static void ApplyGrain(byte[] bgra, double amount)
    {
        if (amount <= 0) return;
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            uint n = (uint)i * 2654435761u;
            n ^= n >> 15; n *= 2246822519u; n ^= n >> 13;
            double noise = ((n & 0xFFFF) / 65535.0 * 2 - 1) * amount * 48;
            for (int c = 0; c < 3; c++)
                bgra[i + c] = (byte)Math.Round(Math.Clamp(bgra[i + c] + noise, 0, 255));
        }
    }
}
