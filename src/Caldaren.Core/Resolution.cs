namespace Caldaren.Core;

/// <summary>
/// Estimates how sharp a printed picture is from its effective resolution, the dots
/// per inch it has on the paper it is printed on.
/// </summary>
public static class Resolution
{
    /// <summary>From this much effective DPI printing looks sharp.</summary>
    public const double GoodDpi = 220;

    /// <summary>Below this much effective DPI printing looks grainy.</summary>
    public const double FairDpi = 150;

    /// <summary>Classifies an effective DPI. A boundary itself counts as the higher category: <c>Good</c> when <paramref name="dpi"/> ≥ <see cref="GoodDpi"/>, <c>Fair</c> when ≥ <see cref="FairDpi"/>, else <c>Poor</c>.</summary>
    public static ResolutionLevel Classify(double dpi)
    {
        // Checked from the highest threshold down, so each constant is an inclusive lower bound:
        // 220 is Good, 219.9 is Fair, 150 is Fair and 149.9 is Poor.
        if (dpi >= GoodDpi)
        {
            return ResolutionLevel.Good;
        }
        if (dpi >= FairDpi)
        {
            return ResolutionLevel.Fair;
        }
        // NaN fails both comparisons and lands here as Poor, as do negative values.
        return ResolutionLevel.Poor;
    }

    /// <summary>A Finnish description of a level, in lower case.</summary>
    public static string Describe(ResolutionLevel level) => level switch
    {
        ResolutionLevel.Good => "hyvä",
        ResolutionLevel.Fair => "kohtalainen",
        _ => "heikko, kuva voi näyttää rakeiselta"
    };
}
