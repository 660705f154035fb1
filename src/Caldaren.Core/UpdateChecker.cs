using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Caldaren.Core;

/// <summary>
/// Lukee päivityspalvelimen version.json-tiedoston ja tarkistaa sen allekirjoituksen.
/// <para>
/// version.json on JSON-olio, jossa on kentät:
/// <c>version</c> (uusin versio, esim. "1.2.0"), <c>download</c> (asennusohjelman absoluuttinen osoite),
/// <c>sha256</c> (asennusohjelman SHA-256 heksana; voi puuttua, jolloin lataus tarjotaan vain selaimessa),
/// <c>notes</c> (muutokset käyttäjälle, voi puuttua) ja <c>signature</c>.
/// </para>
/// <para>
/// <c>signature</c> on Base64-muotoinen ECDSA P-256 -allekirjoitus (SHA-256, DER kuten
/// <c>openssl dgst -sha256 -sign</c> tuottaa) UTF-8-tekstistä
/// <c>version + "\n" + download + "\n" + sha256 + "\n" + notes</c>, jossa puuttuva kenttä on tyhjä.
/// </para>
/// </summary>
public static class UpdateChecker
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private sealed record VersionFile(string? Version, string? Download, string? Sha256, string? Notes, string? Signature);

    /// <summary>
    /// Returns the newer version, or null when <paramref name="currentVersion"/> is the newest.
    /// Data that is malformed or not signed by <paramref name="publicKeyBase64"/> (SubjectPublicKeyInfo)
    /// throws InvalidDataException; network errors propagate as HttpClient throws them.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string url, string currentVersion,
        CancellationToken token, string publicKeyBase64)
    {
        var json = await http.GetStringAsync(url, token);
        VersionFile? file;
        try { file = JsonSerializer.Deserialize<VersionFile>(json, Options); }
        catch (JsonException e) { throw new InvalidDataException("Päivitystieto on vioittunut.", e); }
        if (file is not { Version: { } version, Download: { } download, Signature: { } signature })
            throw new InvalidDataException("Päivitystiedosta puuttuu tietoja.");

        // Notes come last in the signed text because they alone may hold line breaks; the fields
        // before them are checked to hold none, so no two files sign the same text.
        var signed = Encoding.UTF8.GetBytes(version + "\n" + download + "\n" + file.Sha256 + "\n" + file.Notes);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        bool valid;
        try { valid = key.VerifyData(signed, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (FormatException e) { throw new InvalidDataException("Päivitystiedon allekirjoitus on vioittunut.", e); }
        if (!valid) throw new InvalidDataException("Päivitystiedon allekirjoitus ei kelpaa.");

        // Version.TryParse allows surrounding white space, so line breaks are refused separately.
        if (version.Contains('\n') || !Version.TryParse(version, out var offered)
            || !Uri.TryCreate(download, UriKind.Absolute, out var address) || download.Contains('\n')
            || file.Sha256 is { } sha && (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)))
            throw new InvalidDataException("Päivitystieto on vioittunut.");

        if (offered <= Version.Parse(currentVersion)) return null;
        return new UpdateInfo(version, address, file.Notes, file.Sha256 is not null, file.Sha256);
    }
}
