namespace Caldaren.Core;

/// <summary>
/// Punasilmäisyyden poisto: pienet, pyöreähköt punaiset pilkut korjataan
/// korvaamalla punainen kanava vihreän ja sinisen keskiarvolla ja
/// himmentämällä kaikkia kanavia hieman.
/// </summary>
public static class RedEyeFix
{
    /// <summary>Suurin sallittu pilkun halkaisija kuvan lyhyemmän sivun osuutena.</summary>
    const double MaxDiameterFraction = 0.08;

    /// <summary>
    /// Onko pikseli selvästi punainen: punainen kanava vähintään 90, yli 1,9-kertainen
    /// vahvempaan muista kahdesta verrattuna ja vähintään 60 sen yläpuolella.
    /// </summary>
    public static bool IsRed(byte b, byte g, byte r) =>
        r >= 90 && r > 1.9 * Math.Max(g, b) && r - Math.Max(g, b) >= 60;

    /// <summary>
    /// Korjaa kuvasta kohtuullisen pienet punaiset pilkut ja palauttaa niiden
    /// määrän. Pilkku korjataan reunuksineen, jonka leveys on neljännes sen
    /// pidemmästä sivusta; suuret tai epämuotoiset punaiset alueet jäävät ennalleen.
    /// </summary>
    public static int Apply(byte[] bgra, int width, int height)
    {
        if (width < 8 || height < 8 || bgra.Length < width * height * 4)
            return 0;
        // A shorter side of 1000 pixels gives 80. Small images still allow spots of 8 pixels.
        int maxDiameter = Math.Max(8, (int)(Math.Min(width, height) * MaxDiameterFraction));

        bool[] visited = new bool[width * height];
        // Each pixel is pushed at most once because it is marked visited before the push, so width
        // × height slots always suffice.
        int[] queue = new int[width * height];
        int found = 0;
        for (int start = 0; start < visited.Length; start++)
        {
            if (visited[start] || !IsRed(start)) continue;
            // `size` is the read position of a breadth-first queue. When the loop ends it equals
            // the number of red pixels in the region.
            int size = 0, tail = 0;
            queue[tail++] = start;
            visited[start] = true;
            int minX = width, maxX = 0, minY = height, maxY = 0;
            while (size < tail)
            {
                int index = queue[size++];
                int x = index % width, y = index / width;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                // -1 marks a neighbour outside the image. Only the four edge neighbours connect
                // pixels.
                foreach (int next in new[] { x > 0 ? index - 1 : -1, x + 1 < width ? index + 1 : -1, y > 0 ? index - width : -1, y + 1 < height ? index + width : -1 })
                {
                    if (next >= 0 && !visited[next] && IsRed(next))
                    {
                        visited[next] = true;
                        queue[tail++] = next;
                    }
                }
            }
            int regionWidth = maxX - minX + 1, regionHeight = maxY - minY + 1;
            // A filled disc covers about 79 % of its bounding box, so long or ragged regions fail
            // the 0.55 fill test.
            bool isPupil = size >= 8
                && regionWidth <= maxDiameter && regionHeight <= maxDiameter
                && regionWidth >= 3 && regionHeight >= 3
                && (double)regionWidth / regionHeight >= 0.6 && (double)regionWidth / regionHeight <= 1.67
                && (double)size / (regionWidth * regionHeight) >= 0.55;
            if (!isPupil) continue;

            // A 12-pixel-wide spot gets a 3-pixel margin.
            int pad = Math.Max(1, (int)Math.Ceiling(Math.Max(regionWidth, regionHeight) * 0.25));
            for (int y = Math.Max(0, minY - pad); y <= Math.Min(height - 1, maxY + pad); y++)
                for (int x = Math.Max(0, minX - pad); x <= Math.Min(width - 1, maxX + pad); x++)
                {
                    int index = (y * width + x) * 4;
                    byte blue = bgra[index], green = bgra[index + 1], red = bgra[index + 2];
                    // This test is looser than IsRed, so it catches the reddish fringe while
                    // leaving non-red margin pixels alone.
                    if (red <= 1.25 * Math.Max(green, blue)) continue;
                    byte neutral = (byte)((green + blue) / 2);
                    // With green 40 and blue 60, red becomes 50 × 0.85 = 42.
                    bgra[index + 2] = (byte)(neutral * 0.85);
                    bgra[index + 1] = (byte)(green * 0.85);
                    bgra[index] = (byte)(blue * 0.85);
                }
            found++;
        }
        return found;

        bool IsRed(int index) => RedEyeFix.IsRed(bgra[index * 4], bgra[index * 4 + 1], bgra[index * 4 + 2]);
    }
}
