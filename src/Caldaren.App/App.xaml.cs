using System.Windows;
using Caldaren.Core;

namespace Caldaren.App;

public partial class App : Application
{
    /// <summary>Ohjelman virheloki; kaikki ikkunat ja taustatyöt kirjaavat samaan tiedostoon.</summary>
    public static ErrorLog Log { get; } = new ErrorLog(ErrorLog.DefaultPath, UpdateController.AppVersion);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }

    /// <summary>Avaa lokin kansion Resurssienhallinnassa lokitiedosto valittuna.</summary>
    public static void ShowLogInExplorer()
    {
        // The log is written only when something fails, so it may not exist yet.
        if (!File.Exists(Log.Path))
        {
            MessageBox.Show("Lokiin ei ole vielä kirjattu virheitä.", "Caldaren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The path is quoted so that paths with spaces still work with /select.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Log.Path + "\"")
        {
            UseShellExecute = true
        });
    }
}
