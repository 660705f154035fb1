using System.Text.Json;

namespace Caldaren.Core;

/// <summary>
/// Kuvan muokkaamisen leikepöytä: kuvan värit ja kehys (sävyt, säädöt, kehys, juliste) sekä rajaus.
/// </summary>
/// <remarks>
/// Kuvan sijoitus ja asento eivät kuulu leikepöytään.
/// </remarks>
public sealed record LookClip(ImageLook Look, ImageCrop Crop)
{
    /// <summary>Leikepöytä kuvan ulkoasusta ja rajauksesta; arvot siistitään.</summary>
    public static LookClip From(ImageLook look, ImageCrop orientedCrop)
        => new(look.Sanitized(), orientedCrop.Sanitized());

    /// <summary>Mitä leikepöytä kuljettaa, ihmisluettavana.</summary>
    public string Describe()
    {
        var osat = new List<string>();
        if (Look.ChangesPixels) osat.Add("värit");
        if (LookTransfer.HasDecoration(Look)) osat.Add("kehys");
        if (!Crop.IsFull) osat.Add("rajaus");
        // No parts gives an empty string. Several parts are joined with commas and " ja " before
        // the last one, e.g. "värit, kehys ja rajaus".
        return osat.Count switch { 0 => "", 1 => osat[0],
            _ => string.Join(", ", osat.Take(osat.Count - 1)) + " ja " + osat[^1] };
    }
}

/// <summary>
/// Leikepöydän käsittely.
/// </summary>
public static class LookTransfer
{
    /// <summary>
    /// Onko kuvalla kehystä: pyöristettyjä kulmia, reunusta, paspartuuta tai varjoa.
    /// </summary>
    public static bool HasDecoration(ImageLook look)
        => look.CornerMm > 0 || look.BorderMm > 0 || look.HasMat || look.ShadowMm > 0;

    /// <summary>
    /// Kopioi lähdekuvan ulkoasusta valitut osat kohdekuvan ulkoasuun.
    /// </summary>
    /// <param name="target">Kohdekuvan ulkoasu.</param>
    /// <param name="source">Lähdekuvan ulkoasu, josta kopioidaan.</param>
    /// <param name="parts">Kopioitavat osat: värit ja/tai kehys.</param>
    /// <returns>Kohteen ulkoasu, johon valitut osat on kopioitu.</returns>
    public static ImageLook Merge(ImageLook target, ImageLook source, LookParts parts)
    {
        // ImageLook is a record changed only with 'with', so target itself is untouched. Parts
        // that are not selected keep the target's values.
        var result = target;

        // LookParts is a flag set: both parts can be copied at once. With neither set, the result
        // is the target, sanitised.
        if (parts.HasFlag(LookParts.Colors))
            result = result with
            {
                Brightness = source.Brightness,
                Contrast   = source.Contrast,
                Saturation = source.Saturation,
                Sepia      = source.Sepia,
                Negative   = source.Negative,
                Sharpen    = source.Sharpen,
                RedEye     = source.RedEye,
                // Myös tarkemmat säädöt ja tyylitehosteet kuuluvat väreihin.
                Advanced     = source.Advanced,
                Style        = source.Style,
                StyleSize    = source.StyleSize,
                StyleAmount  = source.StyleAmount,
                StyleLevels  = source.StyleLevels
            };

        if (parts.HasFlag(LookParts.Decoration))
            result = result with
            {
                CornerMm    = source.CornerMm,
                BorderMm    = source.BorderMm,
                BorderColor = source.BorderColor,
                MatMm       = source.MatMm,
                MatBottomMm = source.MatBottomMm,
                MatColor    = source.MatColor,
                ShadowMm    = source.ShadowMm
            };

        // Merged values go through the same clean-up as LookClip.From, so copied fields are never
        // left unsanitised.
        return result.Sanitized();
    }
}
