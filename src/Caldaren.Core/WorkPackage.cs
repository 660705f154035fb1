/*
 * Saves and opens a project as a ZIP package. Save works on a copy of the project and gives each
 * distinct image content one entry under the image folder. It rewrites the copy's paths to those
 * entry names and writes the mimetype marker, the JSON and the images to a temporary file that
 * then replaces the target. Load extracts the image entries to a folder and maps the entry names
 * back to the extracted files. LoadAny picks between this format and a plain project file by the
 * first four bytes, and a process-wide cache keeps unchanged files from being hashed again.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Caldaren.Core;

/// <summary>
/// Työpakkaus `.ark`: ZIP, jonka sisällä on `tyo.json` ja kuvat polulla `kuvat/`.
/// <para>
/// `mimetype`-osa on ensimmäisenä ja pakkaamattomana, kuten OpenDocument-tiedostoissa tehdään.
/// Samansisältöiset kuvat tallennetaan pakettiin vain kerran.
/// </para>
/// </summary>
public static class WorkPackage
{
    /// <summary>Suositeltu pääte. Avaaminen ei katso päätettä vaan tiedoston alkua.</summary>
    public const string Extension = ".ark";
    public const string MimeType = "application/x-caldaren-tyo";
    const string MimeEntry = "mimetype";
    const string DataEntry = "tyo.json";
    const string ImageFolder = "kuvat/";

    /// <summary>
    /// Formats that are already compressed; matching ignores case, so .JPG counts too.
    /// </summary>
    static readonly HashSet<string> Compressed = new([".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Tiedostojen tiivisteet välimuistissa polun, koon ja muokkausajan mukaan.</summary>
    static readonly ConcurrentDictionary<(string Path, long Size, DateTime Written), string> Hashes = new();

    /// <summary>Tiedosto alkaa ZIP-paikallisotsakkeella.</summary>
    public static bool IsPackage(string path)
    {
        Span<byte> head = stackalloc byte[4];
        using var stream = File.OpenRead(path);
        // A file shorter than four bytes, such as an empty one, is not a package. Otherwise the
        // bytes must be P, K, 3, 4, the ZIP local file header signature.
        return stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4
            && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4;
    }

    /// <summary>Palauttaa, kuinka monta kuvaa päätyi pakettiin ja mitkä puuttuivat, jotta kutsuja voi kertoa niistä.</summary>
    public static SaveResult Save(string path, ProjectData data, IProgress<int>? progress = null, CancellationToken cancel = default,
                                  string mimeType = MimeType)
    {
        // Kopio: kutsujan omaa dokumenttia ei muuteta pakettiin päätyville poluille.
        var project = ProjectFile.FromJson(ProjectFile.ToJson(data));
        // Relative is emptied on the copy only, leaving the caller's data untouched.
        project.Relative = [];

        // entries maps each source path to its entry, and entryByHash lets files with equal
        // content share one entry. taken keeps entry names unique regardless of case.
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entryByHash = new Dictionary<string, string>(StringComparer.Ordinal);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var toCopy = new List<(string Source, string Entry)>();
        var missing = new List<string>();
        var done = 0;
        // ToList fixes the path list before MapPaths rewrites it below. Progress counts every
        // path, missing ones included.
        foreach (var source in project.AllPaths().ToList())
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(++done);
            // Missing files go into the result, and their paths are saved unchanged because
            // MapPaths leaves unmatched paths as they are.
            if (!File.Exists(source))
            {
                missing.Add(source);
                continue;
            }
            var fingerprint = Hash(source);
            // Example: two identical copies of a.png in different folders share kuvat/a.png, while
            // a different file also named a.png becomes kuvat/a (2).png.
            if (!entryByHash.TryGetValue(fingerprint, out var entry))
            {
                entry = ImageFolder + UniqueName(Path.GetFileName(source), taken);
                entryByHash[fingerprint] = entry;
                toCopy.Add((source, entry));
            }
            entries[source] = entry;
        }
        project.MapPaths(p => entries.TryGetValue(p, out var e) ? e : p);

        // Valmiiksi pakatut kuvamuodot tallennetaan pakkaamatta.
        var scratch = path + ".tmp";
        try
        {
            using (var zip = ZipFile.Open(scratch, ZipArchiveMode.Create))
            {
                // The mimetype entry is created first and stored uncompressed, ahead of every
                // other entry.
                using (var writer = new StreamWriter(zip.CreateEntry(MimeEntry, CompressionLevel.NoCompression).Open()))
                    writer.Write(mimeType);
                using (var writer = new StreamWriter(zip.CreateEntry(DataEntry, CompressionLevel.Optimal).Open()))
                    writer.Write(ProjectFile.ToJson(project));
                foreach (var (source, entry) in toCopy)
                {
                    cancel.ThrowIfCancellationRequested();
                    var level = Compressed.Contains(Path.GetExtension(source)) ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                    zip.CreateEntryFromFile(source, entry, level);
                }
            }
            // The target is replaced only after the archive is complete, so a failed or cancelled
            // save leaves an existing file as it was.
            File.Move(scratch, path, overwrite: true);
        }
        catch
        {
            // Epäonnistunut tallennus ei jätä keskeneräistä väliaikaistiedostoa levylle.
            try { File.Delete(scratch); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // After cleanup the original exception, including cancellation, reaches the caller.
            throw;
        }
        // Images counts distinct entries written, not source paths.
        return new SaveResult(toCopy.Count, missing);
    }

    /// <summary>
    /// Avaa paketin: kuvat puretaan annettuun kansioon ja työn polut osoittavat niihin.
    /// </summary>
    public static ProjectData Load(string path, string imageFolder)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // A missing JSON entry raises the message that the first catch passes through
            // unchanged.
            using var reader = new StreamReader((zip.GetEntry(DataEntry)
                ?? throw new InvalidDataException("Tiedosto ei ole Caldaren-työ tai se on vioittunut.")).Open());
            var data = ProjectFile.FromJson(reader.ReadToEnd());
            Directory.CreateDirectory(imageFolder);
            var extracted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                // Only entries in the image folder are extracted; mimetype and the JSON are
                // skipped.
                if (!entry.FullName.StartsWith(ImageFolder, StringComparison.Ordinal)) continue;
                var name = entry.FullName[ImageFolder.Length..];
                // Paketti voi tulla keneltä tahansa: polkuja tai kelvottomia merkkejä sisältävät nimet ohitetaan.
                if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                var target = Path.Combine(imageFolder, name);
                // Files of the same name already in imageFolder are overwritten.
                entry.ExtractToFile(target, overwrite: true);
                extracted[entry.FullName] = target;
            }
            // Paths that named a skipped or absent entry stay as stored in the JSON.
            data.MapPaths(p => extracted.TryGetValue(p, out var e) ? e : p);
            data.Relative = [];
            return data;
        }
        // Omat virheilmoitukset välitetään sellaisenaan, muut kääritään yleiseksi viestiksi.
        catch (InvalidDataException e) when (e.Message.StartsWith("Tiedosto ei ole", StringComparison.Ordinal) || e.Message.StartsWith("Työ on tallennettu", StringComparison.Ordinal)) { throw; }
        catch (InvalidDataException e) { throw new InvalidDataException("Tiedosto ei ole Caldaren-työ tai se on vioittunut.", e); }
    }

    /// <summary>
    /// Pääte ei kerro mitään: paketti tunnistetaan tiedoston alusta.
    /// </summary>
    public static ProjectData LoadAny(string path, Func<string> imageFolder) =>
        IsPackage(path) ? Load(path, imageFolder()) : ProjectFile.Load(path);

    /// <summary>
    /// Returns name itself if free, otherwise stem (2)ext, stem (3)ext and so on, recording the
    /// chosen name in taken.
    /// </summary>
    static string UniqueName(string name, HashSet<string> taken)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 1; ; i++)
        {
            var candidate = i == 1 ? name : $"{stem} ({i}){ext}";
            if (taken.Add(candidate)) return candidate;
        }
    }

    static string Hash(string path)
    {
        var info = new FileInfo(path);
        // The key is the upper-cased full path, size and UTC write time, so a change in size or
        // write time forces a fresh hash. The cache is static and shared by every save on any
        // thread.
        var key = (Path.GetFullPath(path).ToUpperInvariant(), info.Length, info.LastWriteTimeUtc);
        if (Hashes.TryGetValue(key, out var cached)) return cached;
        using var stream = File.OpenRead(path);
        var value = Convert.ToHexString(SHA256.HashData(stream));
        Hashes[key] = value;
        return value;
    }

    public sealed record SaveResult(int Images, IReadOnlyList<string> Missing);
}
