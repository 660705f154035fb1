using System.Net.Http;
using System.Security.Cryptography;

namespace Caldaren.Core;

/// <summary>
/// Lataa päivityksen asennusohjelman omaan versiokansioonsa (esim. Paivitys/1.2.0/) ja poistaa
/// latauksia, jotka eivät enää ole käynnissä olevaa versiota uudempia.
/// </summary>
public static class UpdateDownloader
{
    /// <summary>
    /// Returns the installer's path once its SHA-256 matches the signed one; a file already downloaded
    /// with that checksum is used as it is. A mismatch throws InvalidDataException and leaves nothing behind.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo update, string folder, CancellationToken token)
    {
        var sha256 = update.Sha256 ?? throw new InvalidOperationException("Päivitykselle ei ole tarkistussummaa.");
        var target = Path.Combine(folder, update.Version);
        Directory.CreateDirectory(target);
        var path = Path.Combine(target, Path.GetFileName(update.Download.LocalPath));
        // A download kept from an earlier session (the user was busy then) is not fetched again.
        if (File.Exists(path) && Matches(path, sha256)) return path;

        // Downloaded beside and moved into place only when checked, so the installer's name never
        // holds an unchecked or partial file.
        var temp = path + ".tmp";
        using (var response = await http.GetAsync(update.Download, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using var output = File.Create(temp);
            await response.Content.CopyToAsync(output, token);
        }
        if (!Matches(temp, sha256))
        {
            File.Delete(temp);
            throw new InvalidDataException("Ladatun päivityksen tarkistussumma ei täsmää.");
        }
        File.Move(temp, path, overwrite: true);
        return path;
    }

    static bool Matches(string path, string sha256)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the version folders of <paramref name="folder"/> that are not newer than
    /// <paramref name="currentVersion"/>: those updates are installed or outdated.
    /// </summary>
    public static void CleanUp(string folder, string currentVersion)
    {
        if (!Directory.Exists(folder)) return;
        var current = Version.Parse(currentVersion);
        foreach (var download in Directory.EnumerateDirectories(folder))
        {
            // Folders not named by a version are not this class's and are left alone.
            if (!Version.TryParse(Path.GetFileName(download), out var version) || version > current) continue;
            // A file still open (an installer running) keeps its folder until a later start.
            try { Directory.Delete(download, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
