/*
 * Checks the advanced look adjustments on a 4 × 1 BGRA strip, either through ImageAdjust.Apply
 * with a whole ImageLook or by calling AdvancedAdjust's tone, vignette and grain steps one at a
 * time. It also checks AdvancedLook's equality and the ranges Sanitized enforces. Each test builds
 * its pixels anew from Strip, so no test sees another's changes.
 */
using Caldaren.Core;

public class AdvancedLookTests
{
    // A 4 × 1 strip: dark grey, mid grey, a half-transparent red and a light blue.
    static byte[] Strip() => [40, 40, 40, 255, 128, 128, 128, 255, 30, 30, 200, 128, 220, 160, 120, 255];

    /// <summary>
    /// Runs the whole look on a fresh strip. Width is in pixels, so the default 4 makes the strip a
    /// single row.
    /// </summary>
    static byte[] Apply(AdvancedLook advanced, int width = 4)
    {
        var pixels = Strip();
        ImageAdjust.Apply(pixels, new ImageLook { Advanced = advanced }, width);
        return pixels;
    }

    [Fact]
    public void NeutralLookLeavesPixelsAsTheyWere()
    {
        var pixels = Strip();
        // An HSL band set this way still leaves the look default, as the next assertion requires.
        // Amounts of 0 for vignette and grain must then leave every byte as it was.
        var look = new ImageLook { Advanced = new AdvancedLook().WithHsl(2, 1, 0) };
        Assert.True(look.IsDefault);
        AdvancedAdjust.ApplyTones(pixels, look.Advanced);
        AdvancedAdjust.ApplyVignette(pixels, 0, 4, 1);
        AdvancedAdjust.ApplyGrain(pixels, 0);
        Assert.Equal(Strip(), pixels);
    }

    [Fact]
    public void LevelsStretchTonesAndGammaBrightensMidtones()
    {
        var levels = Apply(new AdvancedLook { LevelsBlack = 0.2, LevelsWhite = 0.8 });
        Assert.Equal(0, levels[0]);                 // 40 is below the black point
        Assert.InRange(levels[4], 126, 130);        // mid grey stays mid grey
        var gamma = Apply(new AdvancedLook { Gamma = 2 });
        Assert.True(gamma[4] > 170);
        Assert.Equal(new byte[] { 128, 255 }, new[] { levels[11], levels[15] }); // alpha untouched
    }

    [Fact]
    public void CurveOfOneChannelPassesThroughItsPoints()
    {
        var look = new AdvancedLook { CurveRed = new ToneCurve { Points = [new(0, 0), new(0.5, 0.75), new(1, 1)] } };
        var pixels = Apply(look);
        Assert.InRange(pixels[6], 190, 193);        // red of mid grey: 128 → about 191
        Assert.Equal(128, pixels[4]);               // blue of the same pixel unchanged
        var inverted = Apply(new AdvancedLook { CurveMaster = new ToneCurve { Points = [new(0, 1), new(1, 0)] } });
        Assert.Equal(255 - 40, inverted[0]);
        // On the diagonal but short of x = 0, the curve is flat below its first point, as drawn.
        var lifted = Apply(new AdvancedLook { CurveMaster = new ToneCurve { Points = [new(0.5, 0.5), new(1, 1)] } });
        Assert.InRange(lifted[0], 127, 128);
        // A curve through three points on the diagonal must give the strip back byte for byte.
        Assert.Equal(Strip(), Apply(new AdvancedLook { CurveMaster = new ToneCurve { Points = [new(0, 0), new(0.5, 0.5), new(1, 1)] } }));
    }

    [Fact]
    public void HslBandChangesOnlyItsOwnColours()
    {
        // Band 0 (reds) fully desaturated: the red pixel turns grey, the greys and the blue keep theirs.
        var pixels = Apply(new AdvancedLook().WithHsl(0, 1, -1));
        // Bytes 8 and 10 are the red pixel's blue and red, so equal values mean it has turned
        // grey.
        Assert.Equal(pixels[8], pixels[10]);
        Assert.Equal(Strip()[..8], pixels[..8]);
        Assert.Equal(Strip()[12..], pixels[12..]);
    }

    [Fact]
    public void VignetteDarkensCornersAndKeepsTheCentre()
    {
        var pixels = Enumerable.Repeat((byte)200, 9 * 9 * 4).ToArray();
        AdvancedAdjust.ApplyVignette(pixels, 1, 9, 9);
        // Byte (4 · 9 + 4) · 4 is the blue of the centre pixel; byte 3 is the corner's alpha,
        // which must stay 200.
        Assert.Equal(200, pixels[(4 * 9 + 4) * 4]);
        Assert.True(pixels[0] < 100);
        Assert.Equal(200, pixels[3]);
        // The pixels are replaced by a fresh grey of 100, and a negative amount must lighten the
        // corners instead.
        AdvancedAdjust.ApplyVignette(pixels = Enumerable.Repeat((byte)100, 9 * 9 * 4).ToArray(), -1, 9, 9);
        Assert.True(pixels[0] > 200);
    }

    [Fact]
    public void EqualLooksCompareByContentAndSanitizeHoldsRanges()
    {
        var a = new AdvancedLook { CurveBlue = new ToneCurve { Points = [new(0, 0.1), new(1, 1)] } }.WithHsl(3, 0, 0.5);
        var b = new AdvancedLook { CurveBlue = new ToneCurve { Points = [new(0, 0.1), new(1, 1)] } }.WithHsl(3, 0, 0.5);
        // The two looks are built separately with their own point arrays, yet must be equal and
        // hash alike.
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        var wild = new AdvancedLook { Gamma = 9, LevelsWhite = double.NaN, Hsl = [5], Grain = -1 }.Sanitized();
        // Gamma 9 must come back as 3, a NaN white point as 1 and a negative grain as 0. A
        // one-entry Hsl array must leave no HSL set.
        Assert.Equal((3.0, 1.0, 0.0), (wild.Gamma, wild.LevelsWhite, wild.Grain));
        Assert.False(wild.HasHsl);
    }
}
