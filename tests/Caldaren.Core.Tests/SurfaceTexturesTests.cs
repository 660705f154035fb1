namespace Caldaren.Core.Tests;

public class SurfaceTexturesTests
{
    [Theory]
    [InlineData(FillKind.Glitter)]
    [InlineData(FillKind.Diamonds)]
    [InlineData(FillKind.Hologram)]
    public void TextureTilesWithoutASeam(FillKind kind)
    {
        var t = SurfaceTextures.Create(kind, 0xFFD92B8A);
        foreach (bool columns in new[] { true, false })
        {
            int n = columns ? t.Width : t.Height;
            // Where the tile meets its next copy, the step is no harsher than somewhere inside it.
            double inside = Enumerable.Range(0, n - 1).Max(i => Step(t, i, i + 1, columns));
            Assert.True(Step(t, n - 1, 0, columns) <= inside);
        }
    }

    [Theory]
    [InlineData(FillKind.Glitter)]
    [InlineData(FillKind.Diamonds)]
    public void TextureCarriesTheColourAskedFor(FillKind kind)
    {
        // Pink at half opacity: red strongest, then blue, then green.
        var t = SurfaceTextures.Create(kind, 0x80D92B8A);
        double Mean(int channel) => Enumerable.Range(0, t.Width * t.Height).Average(i => t.Pixels[i * 4 + channel]);
        Assert.True(Mean(2) > Mean(0) && Mean(0) > Mean(1));
        Assert.All(Enumerable.Range(0, t.Width * t.Height), i => Assert.Equal(0x80, t.Pixels[i * 4 + 3]));
    }

    /// <summary>Mean colour difference between two columns (or rows) of the tile.</summary>
    private static double Step(Texture t, int a, int b, bool columns)
    {
        int length = columns ? t.Height : t.Width;
        double sum = 0;
        for (int k = 0; k < length; k++)
        {
            int p = columns ? (k * t.Width + a) * 4 : (a * t.Width + k) * 4;
            int q = columns ? (k * t.Width + b) * 4 : (b * t.Width + k) * 4;
            for (int c = 0; c < 3; c++) sum += Math.Abs(t.Pixels[p + c] - t.Pixels[q + c]);
        }
        return sum / length;
    }
}
