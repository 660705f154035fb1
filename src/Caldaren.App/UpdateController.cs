/*
 * Checks for a newer program version, then either downloads and runs its installer or offers the
 * download in the browser. Start clears old downloads and, if checks are on and the last one is at
 * least 20 hours old, runs an automatic check on the owner's dispatcher 15 seconds later.
 * CheckAsync fetches the version info; updates that can install automatically go to InstallAsync,
 * and the rest go to Show. Every question goes through Accept, where Cancel records the version as
 * skipped. The _checking and _installing flags stop a check or download from starting again while
 * one is awaiting.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using Caldaren.Core;

namespace Caldaren.App;

public sealed partial class UpdateController
{
    private IUpdateHost _host;
    // Declared before the clients: static fields are set in textual order, and CreateHttp reads it.
    public static readonly string AppVersion = typeof(UpdateController).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Version checks time out after 15 seconds; downloads have no time limit.
    /// </summary>
    private static readonly HttpClient CheckHttp = CreateHttp(TimeSpan.FromSeconds(15));
    private static readonly HttpClient DownloadHttp = CreateHttp(Timeout.InfiniteTimeSpan);

    /// <summary>
    /// These flags are set before the first await and cleared in finally, so a failure cannot leave
    /// them stuck; _folderShown opens the installer folder at most once per controller.
    /// </summary>
    private bool _checking;
    private bool _installing;
    private bool _folderShown;

    public UpdateController(IUpdateHost host)
    {
        _host = host;
    }

    private static string UpdateFolder =>
        Path.Combine(Store.DefaultFolder, "Paivitys");

    private static HttpClient CreateHttp(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Caldaren/" + AppVersion);
        return client;
    }

    public void Start()
    {
        // Cleanup runs on the thread pool before the settings are checked, so old downloads are
        // cleared even when update checks are off.
        Task.Run(() => UpdateDownloader.CleanUp(UpdateFolder, AppVersion));
        var settings = _host.Settings;
        if (!settings.CheckUpdates)
        {
            return;
        }
        // Example: last check at 08:00 and now 20:00 gives 12 hours, under 20, so no check is
        // scheduled.
        if (settings.LastUpdateCheck is { } last && DateTime.Now - last < TimeSpan.FromHours(20))
        {
            return;
        }
        _ = _host.Owner.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            // Both conditions are checked again after the delay, because the window may have
            // closed or checks may have been turned off during the 15 seconds.
            if (_host.Owner.IsLoaded && _host.Settings.CheckUpdates)
            {
                await CheckAsync(manual: false);
            }
        });
    }

    /// <summary>
    /// A manual check reports every outcome in a dialog; an automatic one stays silent on failure
    /// or when nothing is newer, and does not offer a skipped version.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        if (_checking)
        {
            return;
        }
        _checking = true;
        try
        {
            if (manual)
            {
                _host.SetStatus("Tarkistetaan päivityksiä…", false);
            }
            UpdateInfo? update;
            try
            {
                // A non-empty CALDAREN_UPDATE_URL environment variable replaces the built-in
                // address.
                var url = Environment.GetEnvironmentVariable("CALDAREN_UPDATE_URL") is { Length: > 0 } custom
                    ? custom
                    : "https://updates.example/caldaren/version.json";
                update = await UpdateChecker.CheckAsync(
                    CheckHttp, url, AppVersion, default,
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEfThtJX+bUDC4Y0r6aNVi3mJYlHfgf1qckI01ZuXTsbtLXYN7Fx6Nvc5p0W4GYhiXkB1PheY3AfZVdDwjIY/1A==");
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException
                or InvalidOperationException or UriFormatException or InvalidDataException)
            {
                // Only invalid version data is written to the log; network and timeout failures
                // are not.
                if (error is InvalidDataException)
                {
                    App.Log.Write("Päivitystiedon tarkistus", error);
                }
                if (!manual)
                {
                    return;
                }
                _host.SetStatus("Päivitysten tarkistus ei onnistunut.", true);
                MessageBox.Show(_host.Owner, "Päivitysten tarkistus ei onnistunut.\n\n" + error.Message, "Caldaren",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The time is saved only after a check succeeds, so a failed automatic check is tried
            // again on the next start.
            _host.Settings.LastUpdateCheck = DateTime.Now;
            _host.SaveSettingsQuietly();
            if (update is null)
            {
                if (!manual)
                {
                    return;
                }
                _host.SetStatus("Käytössäsi on uusin Caldaren (" + AppVersion + ").", false);
                MessageBox.Show(_host.Owner, "Käytössäsi on uusin Caldaren (" + AppVersion + ").", "Caldaren",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A skipped version is hidden only from automatic checks; a manual check still offers
            // it.
            if (!manual && update.Version == _host.Settings.SkippedUpdate)
            {
                return;
            }
            _host.SetStatus("Caldaren " + update.Version + " on saatavilla.", false);
            if (update.CanInstallAutomatically)
            {
                await InstallAsync(update);
            }
            else
            {
                Show(update);
            }
        }
        finally
        {
            _checking = false;
        }
    }

    private async Task InstallAsync(UpdateInfo update)
    {
        // A second check finishing while the installer downloads does not start another download.
        if (_installing)
        {
            return;
        }
        _installing = true;
        try
        {
            string installer;
            try
            {
                _host.SetStatus("Ladataan Caldaren " + update.Version + "…", false);
                // Returns the path of the downloaded installer inside UpdateFolder.
                installer = await UpdateDownloader.DownloadAsync(DownloadHttp, update, UpdateFolder, default);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException
                or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A checksum mismatch is logged like invalid update data; the update is still offered
                // in the browser.
                if (error is InvalidDataException)
                {
                    App.Log.Write("Päivityksen lataus", error);
                }
                _host.SetStatus("Päivityksen lataus ei onnistunut.", true);
                Show(update);
                return;
            }
            // Closing the window now would interrupt the user's work, so the installer is only shown
            // in its folder, once per session, to be run when the work is done.
            if (_host.WorkInProgress)
            {
                _host.SetStatus("Caldaren " + update.Version + " on ladattu. Asenna se, kun työ on valmis.", false);
                if (!_folderShown)
                {
                    _folderShown = true;
                    OpenInExplorer(installer);
                }
                return;
            }
            // No leaves the installer in place, so the next check offers it again; Cancel skips
            // this version through Accept.
            if (!Accept(update,
                $"Caldaren {update.Version} on ladattu. Sinulla on versio {AppVersion}." + (update.Notes is null ? "" : "\n\n" + update.Notes)
                + "\n\nKyllä = asenna nyt (Caldaren suljetaan)\nEi = muistuta myöhemmin\nPeruuta = ohita tämä versio"))
            {
                return;
            }
            try
            {
                // The shell starts the installer, which lets Windows show its own elevation
                // prompt.
                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Declining the elevation prompt lands here too; the installer can then be run by hand.
                _host.SetStatus("Asennusohjelman käynnistys ei onnistunut.", true);
                OpenInExplorer(installer);
                return;
            }
            // The installer replaces the program's files, so the window closes to let it.
            _host.Owner.Close();
        }
        finally
        {
            _installing = false;
        }
    }

    private static void OpenInExplorer(string path)
    {
        try
        {
            // The "/select," argument opens the folder with the file highlighted; the path is
            // quoted so spaces do not split it. Failures are ignored.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\""));
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Builds the message for updates that are installed by hand from the browser, with release
    /// notes added when present.
    /// </summary>
    private static string UpdateText(UpdateInfo update)
    {
        return $"Caldaren {update.Version} on saatavilla. Sinulla on versio {AppVersion}." + (update.Notes is null ? "" : "\n\n" + update.Notes)
            + "\n\nKyllä = avaa lataus selaimessa. Sulje Caldaren ja asenna uusi versio vanhan päälle."
            + "\nEi = muistuta myöhemmin\nPeruuta = ohita tämä versio";
    }

    /// <summary>Asks about the update; true for Yes.</summary>
    private bool Accept(UpdateInfo update, string text)
    {
        // Yes, No and Cancel mean accept, ask again later, and skip this version.
        var answer = MessageBox.Show(_host.Owner, text, "Caldaren-päivitys",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Cancel)
        {
            _host.Settings.SkippedUpdate = update.Version;
            _host.SaveSettingsQuietly();
        }
        return answer == MessageBoxResult.Yes;
    }

    private void Show(UpdateInfo update)
    {
        if (!Accept(update, UpdateText(update)))
        {
            return;
        }
        try
        {
            // The shell opens the download address in the default browser.
            Process.Start(new ProcessStartInfo(update.Download.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _host.ShowError("Selaimen avaaminen epäonnistui", error);
        }
    }
}
