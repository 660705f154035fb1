using System.Security.Cryptography;

namespace Caldaren.Core;

/// <summary>
/// Ladattavat tekoälymallit yhdessä kansiossa. Malli ladataan ohjelman mallipalvelimelta, ja sen
/// SHA-256-tarkistussumma luetaan palvelimelta mallin vierestä (<c>&lt;tiedosto&gt;.sha256</c>) ja
/// pidetään asennetun tiedoston vieressä.
/// </summary>
public sealed class ModelStore
{
    const string ChecksumSuffix = ".sha256";

    readonly string _folder;

    public ModelStore(string folder) => _folder = folder;

    /// <summary>The user's local application-data folder for downloaded models; they are large and need not roam.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Caldaren", "Mallit");

    /// <summary>Mallin osoite palvelimella; ympäristömuuttuja CALDAREN_MODEL_URL antaa toisen perusosoitteen.</summary>
    public static Uri DownloadUri(AiModel model)
    {
        string address = Environment.GetEnvironmentVariable("CALDAREN_MODEL_URL") is { Length: > 0 } custom
            ? custom
            : "https://models.example/caldaren/";
        // Without the closing slash a relative file name would replace the base's last segment.
        return new Uri(new Uri(address.EndsWith('/') ? address : address + "/"), model.FileName);
    }

    public string PathOf(AiModel model) => Path.Combine(_folder, model.FileName);

    public bool IsInstalled(AiModel model) => File.Exists(PathOf(model));

    /// <summary>Asennettu malli täsmää vieressään pidettyyn tarkistussummaan; false, jos jompikumpi puuttuu.</summary>
    public async Task<bool> VerifyAsync(AiModel model, CancellationToken token)
    {
        string path = PathOf(model);
        if (!File.Exists(path) || !File.Exists(path + ChecksumSuffix)) return false;
        string expected = FirstWord(await File.ReadAllTextAsync(path + ChecksumSuffix, token));
        await using FileStream file = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token)) == expected;
    }

    /// <summary>
    /// Lataa mallin väliaikaiseen tiedostoon ja siirtää sen paikalleen vasta kokonaisena ja
    /// tarkistettuna. Edistyminen ilmoitetaan väliltä 0–1. Keskeytys tai virhe ei jätä mitään
    /// jälkeensä; väärä tarkistussumma antaa InvalidDataException-poikkeuksen.
    /// </summary>
    public async Task DownloadAsync(HttpClient http, AiModel model, IProgress<double> progress, CancellationToken token)
    {
        Uri uri = DownloadUri(model);
        string expected = FirstWord(await http.GetStringAsync(new Uri(uri.AbsoluteUri + ChecksumSuffix), token));
        Directory.CreateDirectory(_folder);
        string path = PathOf(model), temp = path + ".tmp";
        try
        {
            string actual;
            await using (FileStream file = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                // The published size stands in when the server gives no length.
                long total = response.Content.Headers.ContentLength ?? model.Size;
                await using Stream body = await response.Content.ReadAsStreamAsync(token);
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long received = 0;
                progress.Report(0);
                for (int read; (read = await body.ReadAsync(buffer, token)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress.Report(Math.Min(1, (double)received / total));
                }
                actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            if (actual != expected)
                throw new InvalidDataException("Ladattu malli on vioittunut: sen tarkistussumma ei täsmää.");
            // The checksum goes in first, so an installed model always has its checksum beside it.
            File.WriteAllText(path + ChecksumSuffix, expected);
            File.Move(temp, path, overwrite: true);
            progress.Report(1);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    /// <summary>Poistaa mallin ja sen tarkistussumman.</summary>
    public void Remove(AiModel model)
    {
        File.Delete(PathOf(model));
        File.Delete(PathOf(model) + ChecksumSuffix);
    }

    /// <summary>The checksum from sha256sum's "hash  name" form or from the hash alone, in lower case like the computed one.</summary>
    static string FirstWord(string text) =>
        text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "";
}
