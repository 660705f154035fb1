namespace Caldaren.Core;

// --- Kuvalajittelu

/// <summary>
/// Kuvan tiedot lajittelua varten.
/// </summary>
/// <param name="Path">Kuvan sijainti.</param>
/// <param name="Taken">Kuvan ottoaika, jos tiedossa.</param>
/// <param name="Modified">Tiedoston muokkausaika.</param>
/// <param name="Width">Leveys pikseleinä.</param>
/// <param name="Height">Korkeus pikseleinä.</param>
public sealed record ImageSortInfo(
    string Path, DateTime? Taken, DateTime Modified, int Width, int Height)
{
    /// <summary>Tiedoston nimi ilman hakemistoa.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Aika, jonka mukaan lajitellaan: ottoaika tai, jos sitä ei ole, tiedoston muokkausaika.</summary>
    public DateTime When => Taken ?? Modified;

    /// <summary>Onko kuva pystykuva, eli korkeampi kuin leveä.</summary>
    public bool IsPortrait => Height > Width;
}
