/*
 * Checks that Units shows millimetre lengths in each LengthUnit with a decimal comma, reads comma
 * or point text back to the same millimetres, and refuses text that is no number, including "NaN".
 */
namespace Caldaren.Core.Tests;

public class UnitsTests
{
    [Theory]
    [InlineData(LengthUnit.Millimetres, 123.4, "123,4")]
    [InlineData(LengthUnit.Centimeters, 123.4, "12,34")]
    [InlineData(LengthUnit.Inches, 104.775, "4,125")]
    public void LengthTypedInEachUnitReadsBackToTheSameMillimetres(LengthUnit unit, double mm, string shown)
    {
        Assert.Equal(shown, Units.Number(mm, unit));
        Assert.True(Units.TryParse(shown, unit, out double comma));
        Assert.True(Units.TryParse(shown.Replace(',', '.'), unit, out double point));
        // The six-decimal tolerance allows for small rounding from converting through the unit and
        // back.
        Assert.Equal(mm, comma, 6);
        Assert.Equal(mm, point, 6);
        // Boxes compare their text with Number, so reading it back must not look like an edit.
        Assert.Equal(shown, Units.Number(comma, unit));
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("NaN")]
    public void TextThatIsNotALengthIsRefused(string text)
        => Assert.False(Units.TryParse(text, LengthUnit.Millimetres, out _));
}
