/*
 * Sharpens a BGRA buffer in place by unsharp masking. Apply takes a blurred copy from BoxBlur,
 * then pushes each colour channel away from its blurred value by strength times the difference.
 * The blur radius grows with image size through RadiusFor. The alpha bytes are never changed. Work
 * is split by row or column with Parallel.For. Reads come from separate buffers, so no pass sees
 * its own writes.
 */
namespace Caldaren.Core;

/// <summary>
/// Yksityiskohtien palautus epäterävän maskin avulla.
/// </summary>
public static class Sharpening
{
    /// <summary>
    /// Sumennuksen säde kuvan pidemmän sivun mukaan: yksi pikseli 1500 pikseliä
    /// kohden, rajattuna välille 1–4.
    /// </summary>
    public static int RadiusFor(int width, int height) =>
        Math.Clamp((int)Math.Round(Math.Max(width, height) / 1500d), 1, 4);

    /// <summary>
    /// Terävöittää kuvan paikallaan omassa pikselipuskurissaan.
    /// Voimakkuus 0:sta 1:een vastaa asteikkoa 0...150 prosenttia; suuremmat
    /// arvot rajataan ykköseen.
    /// </summary>
    public static void Apply(byte[] bgra, int width, int height, double amount)
    {
        // Non-positive amounts, images smaller than 3×3 and short buffers leave the pixels
        // unchanged.
        if (amount <= 0 || width < 3 || height < 3 || bgra.Length < width * height * 4)
            return;
        // A 4000×3000 image gives round(4000 / 1500) = 3.
        int radius = RadiusFor(width, height);
        byte[] blurred = BoxBlur(bgra, width, height, radius);
        // amount 0.5 gives strength 0.75.
        double strength = Math.Clamp(amount, 0d, 1d) * 1.5;

        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int index = (y * width + x) * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    byte value = bgra[index + channel];
                    // value 120, blurred 100 and strength 1.5 give 150.
                    double sharpened = value + strength * (value - blurred[index + channel]);
                    bgra[index + channel] = (byte)Math.Clamp((int)Math.Round(sharpened), 0, 255);
                }
            }
        });
    }

    /// <summary>Vaakaan ja pystyyn erotettava laatikkosumennus kolmelle värikanavalle.</summary>
    private static byte[] BoxBlur(byte[] source, int width, int height, int radius)
    {
        byte[] horizontal = new byte[source.Length];
        byte[] result = new byte[source.Length];
        // radius 3 gives a 7-pixel window.
        int window = 2 * radius + 1;

        Parallel.For(0, height, y =>
        {
            int row = y * width * 4;
            for (int channel = 0; channel < 3; channel++)
            {
                int sum = 0;
                // Out-of-range positions clamp to the edge pixel, so every window holds exactly
                // `window` samples and dividing by it stays correct.
                for (int x = -radius; x <= radius; x++)
                    sum += source[row + Math.Clamp(x, 0, width - 1) * 4 + channel];
                for (int x = 0; x < width; x++)
                {
                    horizontal[row + x * 4 + channel] = (byte)(sum / window);
                    // Sliding sum: after storing x, the pixel entering at x+radius+1 is added and
                    // the one leaving at x−radius is removed, so cost does not depend on the
                    // radius.
                    sum += source[row + Math.Min(width - 1, x + radius + 1) * 4 + channel];
                    sum -= source[row + Math.Max(0, x - radius) * 4 + channel];
                }
            }
        });

        // The vertical pass reads only the horizontal buffer, which is complete because
        // Parallel.For returns after all rows finish.
        Parallel.For(0, width, x =>
        {
            for (int channel = 0; channel < 3; channel++)
            {
                int sum = 0;
                for (int y = -radius; y <= radius; y++)
                    sum += horizontal[(Math.Clamp(y, 0, height - 1) * width + x) * 4 + channel];
                for (int y = 0; y < height; y++)
                {
                    result[(y * width + x) * 4 + channel] = (byte)(sum / window);
                    sum += horizontal[(Math.Min(height - 1, y + radius + 1) * width + x) * 4 + channel];
                    sum -= horizontal[(Math.Max(0, y - radius) * width + x) * 4 + channel];
                }
            }
        });

        return result;
    }
}
