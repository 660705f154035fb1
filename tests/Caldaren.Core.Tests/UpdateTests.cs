/*
 * Checks update handling against a local FileServer. Each test publishes a signed version.json and
 * an installer. UpdateChecker.CheckAsync, given current version "1.0.0" and the P-256 public key,
 * then decides whether an update is offered, and UpdateDownloader downloads or prunes installers.
 * All tests in an instance share the key, server, HttpClient and a unique temp folder, and Dispose
 * releases them.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Caldaren.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("asennusohjelma");
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly FileServer _server = new();
    readonly HttpClient _http = new();
    /// <summary>
    /// The Guid gives each test instance its own download folder, which Dispose deletes.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "caldaren-paivitys-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _server.Dispose();
        _http.Dispose();
        _key.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Base64 SubjectPublicKeyInfo of the test key, passed as the last argument to CheckAsync.
    /// </summary>
    string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>Serves a version.json signed by <paramref name="signer"/> as the format describes.</summary>
    void Publish(string version, byte[] installer, ECDsa signer, Func<string, string>? change = null)
    {
        var download = _server.Root + "Caldaren-" + version + ".exe";
        var sha256 = Convert.ToHexString(SHA256.HashData(installer));
        // The signature covers version, download URL, hex SHA-256 and notes joined by newlines, so
        // changing any of these in the JSON after signing must fail verification.
        var signed = Encoding.UTF8.GetBytes(version + "\n" + download + "\n" + sha256 + "\nKorjauksia");
        var signature = Convert.ToBase64String(signer.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var json = JsonSerializer.Serialize(new { version, download, sha256, notes = "Korjauksia", signature });
        // change edits the JSON after it has been signed; without it the served text is exactly
        // what was signed.
        _server.Files["/version.json"] = Encoding.UTF8.GetBytes(change?.Invoke(json) ?? json);
        // The served installer is always Installer, whatever bytes were hashed, so passing other
        // bytes makes the published checksum disagree with the download.
        _server.Files["/Caldaren-" + version + ".exe"] = Installer;
    }

    Task<UpdateInfo?> Check() => UpdateChecker.CheckAsync(_http, _server.Root + "version.json", "1.0.0", default, PublicKey);

    [Fact]
    public async Task NewerSignedVersionIsOfferedAndItsInstallerDownloaded()
    {
        Publish("2.0.0", Installer, _key);
        var update = await Check();
        Assert.Equal(("2.0.0", "Korjauksia", true), (update!.Version, update.Notes, update.CanInstallAutomatically));
        var path = await UpdateDownloader.DownloadAsync(_http, update, _folder, default);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData("1.0.0")]
    [InlineData("0.9.5")]
    public async Task SameOrOlderVersionGivesNull(string version)
    {
        Publish(version, Installer, _key);
        Assert.Null(await Check());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ChangedOrForeignSignedDataIsRefused(bool otherKey)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // With false, the right key signs but the version is then changed to 3.0.0; with true,
        // untouched data is signed by another key. Both must throw InvalidDataException.
        Publish("2.0.0", Installer, otherKey ? other : _key, otherKey ? null : json => json.Replace("2.0.0\"", "3.0.0\""));
        await Assert.ThrowsAsync<InvalidDataException>(Check);
    }

    [Fact]
    public async Task InstallerWithOtherChecksumIsRefused()
    {
        Publish("2.0.0", Encoding.ASCII.GetBytes("toinen"), _key);
        var update = await Check();
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(_http, update!, _folder, default));
        // A checksum failure must leave no file behind in the download folder.
        Assert.Empty(Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CleanUpRemovesDownloadsNoLongerNewer()
    {
        foreach (var version in new[] { "0.9.0", "1.0.0", "2.0.0" })
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, version)).FullName, "Caldaren.exe"), Installer);
        UpdateDownloader.CleanUp(_folder, "1.0.0");
        // Only the folder for a version newer than the current 1.0.0 survives; 0.9.0 and 1.0.0 are
        // removed.
        Assert.Equal(["2.0.0"], Directory.EnumerateDirectories(_folder).Select(Path.GetFileName));
    }
}
