using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Caldaren.Core;

/// <summary>
/// Työn pohja sellaisenaan: mukana kuvakehykset, tekstit, rajaukset ja värit, ilman varsinaisia kuvia.
/// </summary>
/// <remarks>
/// Pohja on tavallinen työtiedosto, jonka pääte on .arp.
/// </remarks>
public static class LayoutTemplate
{
    public const string Extension = ".arp";

    /// <summary>Tiedoston MIME-tyyppi.</summary>
    public const string MimeType = "application/x-caldaren-pohja";

    /// <summary>
    /// Pohjaksi tallennettava versio työstä.
    /// </summary>
    /// <remarks>Oletuksena pohja on tyhjä: kuvakehyksissä ei ole kuvia, ja jokaisen kuvan teko alkaa nollasta.
    /// Pysyvästi kiinnitetty kuva jää kuitenkin pohjaan mukaan.</remarks>
    public static ProjectData FromWork(ProjectData work)
    {
        // Work on a copy so the caller's work is never changed; every reset below applies only to
        // the copy.
        var pohja = Copy(work);
        foreach (var sivu in pohja.Pages)
            foreach (var f in sivu.Frames)
            {
                // Vain kehykset kelpaavat asukkaiksi.
                if (f.Shape is not null) continue;
                // A frame keeps its state only when it holds an image and is fixed. A fixed frame
                // with no image is reset and loses its Fixed flag.
                bool paikallaan = f.Image is not null && f.Fixed;
                if (!paikallaan)
                {
                    f.Image  = null;
                    f.Slot   = true;            // kehys jää kuvapaikaksi
                    f.Fixed  = false;
                    f.QuarterTurns = 0;
                    f.PanX = f.PanY = 0;
                    f.Zoom = 1.0;
                    f.AutoRotate = false;       // kehyksen omat säädöt jäävät vapaiksi kuvaa laitettaessa
                    f.FlipH = f.FlipV = false;
                    f.Crop  = ImageCrop.Full;
                    // A null Look is replaced with a new ImageLook before the colour adjustments
                    // are stripped, so the result is never null.
                    f.Look  = (f.Look ?? new ImageLook()).WithoutColorAdjustments();
                }
                // Pysyvästi paikallaan oleva kuva jää mukaan.
            }
        // The image list is emptied even though fixed frames keep their Image.
        pohja.Images = new List<string>();
        pohja.Page   = 0;
        return pohja;
    }

    /// <summary>
    /// Uusi työ, joka on tehty pohjasta.
    /// </summary>
    /// <remarks>Pohjan pysyvästi kiinnittämät kuvat lukitaan uuteen työhön, niin niitä ei voi liikutella
    /// eikä vahingossa korvata.</remarks>
    public static ProjectData ForNewWork(ProjectData template)
    {
        var uusi = Copy(template);
        foreach (var sivu in uusi.Pages)
            foreach (var f in sivu.Frames)
                if (f.Fixed && f.Image is not null) f.Locked = true;
        uusi.Page = 0;
        return uusi;
    }

    /// <summary>Kuvallisten kehysten määrä: pysyvästi paikallaan olevat ja vapaat.</summary>
    public static (int Paikallaan, int Vapaat) CountImages(ProjectData work)
    {
        var kehykset = work.Pages.SelectMany(p => p.Frames)
            .Where(f => f.Image is not null).ToList();
        // Each frame with an image is counted in exactly one total; frames without an image are in
        // neither.
        return (kehykset.Count(f => f.Fixed), kehykset.Count(f => !f.Fixed));
    }

    // ---------------------------------------------------------------------

    /// <summary>Onko pohjassa mitään (kuvakehyksiä, tekstejä tai värillinen tausta)?</summary>
    public static bool HasSomething(ProjectData work)
        => work.Pages.Any(p => p.Frames.Count > 0 || p.Texts.Count > 0 || p.Background is not null);

    /// <summary>Syvä kopio sarjaistamalla; suhteelliset polut tyhjennetään.</summary>
    private static ProjectData Copy(ProjectData data)
    {
        // Deep copy through a JSON round trip; anything ProjectFile does not serialise is lost
        // from the copy.
        var kopio = ProjectFile.FromJson(ProjectFile.ToJson(data));
        kopio.Relative = new Dictionary<string, string>();
        return kopio;
    }
}
