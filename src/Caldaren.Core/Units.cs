using System.Globalization;

namespace Caldaren.Core;

/// <summary>
/// Lengths are kept in millimetres throughout; these convert them for the screen (96 DIPs per
/// inch) and for showing and typing them in the unit the user chose.
/// </summary>
public static class Units
{
    /// <summary>Millimetres to device-independent pixels (1/96 inch).</summary>
    public static double MmToDip(double mm) => mm / 25.4 * 96;

    /// <summary>Device-independent pixels (1/96 inch) to millimetres.</summary>
    public static double DipToMm(double dip) => dip / 96 * 25.4;

    /// <summary>Millimetres in one of the unit: 1, 10 or 25.4.</summary>
    public static double MmPer(LengthUnit unit) => unit switch
    {
        LengthUnit.Centimeters => 10,
        LengthUnit.Inches => 25.4,
        _ => 1,
    };

    /// <summary>The unit's symbol, shown after a number.</summary>
    public static string Suffix(LengthUnit unit) => unit switch
    {
        LengthUnit.Centimeters => "cm",
        LengthUnit.Inches => "in",
        _ => "mm",
    };

    /// <summary>
    /// The length as a bare number in the unit, with a decimal comma: to a tenth of a millimetre,
    /// a hundredth of a centimetre or a thousandth of an inch. The same value always gives the
    /// same text, so a text box can compare its text with this to tell an untouched box from an
    /// edit.
    /// </summary>
    public static string Number(double mm, LengthUnit unit)
    {
        // About a tenth of a millimetre in every unit. Adding zero turns a negative zero (from
        // rounding -0.01) into "0" rather than "-0".
        int decimals = unit switch { LengthUnit.Centimeters => 2, LengthUnit.Inches => 3, _ => 1 };
        double value = Math.Round(mm / MmPer(unit), decimals, MidpointRounding.AwayFromZero) + 0d;
        // Formatting is invariant and then the point becomes a comma, so the text is the same on
        // every machine, e.g. "12,5".
        return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>The number and the unit's symbol, e.g. "12,5 mm".</summary>
    public static string Format(double mm, LengthUnit unit) => Number(mm, unit) + " " + Suffix(unit);

    /// <summary>
    /// Reads a length typed in the unit, with a decimal comma or point, into millimetres. Accepts
    /// what <see cref="Number"/> writes.
    /// </summary>
    public static bool TryParse(string text, LengthUnit unit, out double mm)
    {
        // The comma becomes a point before the invariant parse, so "12,5" and "12.5" both read as
        // 12.5. NaN and infinity parse as numbers but would pass the callers' range checks
        // (every comparison with NaN is false), so they are refused here.
        if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value))
        {
            mm = value * MmPer(unit);
            return true;
        }
        mm = 0;
        return false;
    }
}
