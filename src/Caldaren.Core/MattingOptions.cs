namespace Caldaren.Core;

/// <summary>
/// Editable controls for converting a matte mask to final alpha. The saved result depends ONLY
/// on the source image and these numbers — never on which tool produced them.
/// </summary>
/// <param name="Threshold">
/// Mask value that becomes alpha 0.5 before softness. Lower = broader subject (keeps faint hair,
/// fog, fabric shadow); higher = tighter matte. Center 0.5.
/// </param>
/// <param name="Softness">
/// Transition width in mask units; 1 = straight linear ramp.
/// </param>
/// <param name="GrowPx">
/// Controlled mask growth (+) or erosion (−), in IS-Net working pixels at 1024 px working size; the editor scales it to the preview's pixel density.
/// </param>
/// <param name="FeatherPx">Final edge feather after threshold/growth.</param>
public sealed record MattingOptions(
    double Threshold = 0.5,
    double Softness = 1.0,
    double GrowPx = 0.0,
    double FeatherPx = 0.0)
{
    public const double MinSoftness = 0.02;  // 0 would be a hard cut: no gradient for anti-aliasing
    /// <summary>
    /// Bounds both GrowPx (−30 to 30) and FeatherPx (0 to 30) in working pixels, before any
    /// pixelScale is applied.
    /// </summary>
    public const double MaxPx = 30;

    /// <summary>Clamp to the valid ranges, defaulting any non-finite value. Callers that persist or compute pass
    /// options through here so a corrupt settings file can never push NaN into the mask math.</summary>
    public MattingOptions Sanitized() => new(
        Clamp(Threshold, 0.05, 0.95, 0.5),
        Clamp(Softness, MinSoftness, 1, 1),
        Clamp(GrowPx, -MaxPx, MaxPx, 0),
        Clamp(FeatherPx, 0, MaxPx, 0));

    /// <summary>
    /// Math.Clamp would pass NaN through unchanged, so non-finite values are replaced by the
    /// fallback before clamping.
    /// </summary>
    internal static double Clamp(double v, double min, double max, double fallback) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
}
