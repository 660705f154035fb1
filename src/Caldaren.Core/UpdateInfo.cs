namespace Caldaren.Core;

/// <summary>
/// Uudempi versio, jonka <see cref="UpdateChecker"/> löysi allekirjoitetusta version.json-tiedostosta.
/// CanInstallAutomatically: only a download with a signed checksum can be verified, so only then is
/// it fetched and started by the program; without one the download is offered in the browser.
/// Sha256 on asennusohjelman allekirjoitettu tarkistussumma heksana.
/// </summary>
public sealed record UpdateInfo(string Version, Uri Download, string? Notes, bool CanInstallAutomatically, string? Sha256);
