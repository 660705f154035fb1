/*
 * These members adapt menu items to the toolbar. Each Menu* action either presses the matching
 * button or calls its click handler. Each Can* or Is* query reads that button's enabled or visible
 * state, or the view's flag, so menu items mirror the toolbar without their own logic. RefreshMenu
 * lets the registered callbacks update the items. WaitCursor and TemplateEntry are small helpers
 * used elsewhere in the window.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Caldaren.Core;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;

namespace Caldaren.App;

public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    bool CanFitPaper() => FitPaperButton.IsEnabled;

    void MenuRotateCells() => Press(RotateCellsButton);

    bool CanRotateCells() => RotateCellsButton.IsEnabled;

    void MenuAuto() => Press(AutoButton);

    bool CanAuto() => AutoButton.IsEnabled;

    void MenuToggleSnap()
    {
        // The new snapping state is written to settings and saved immediately, so it persists
        // across sessions.
        View.SnapEnabled = !View.SnapEnabled;
        _settings.Snapping = View.SnapEnabled;
        SaveSettings();
        SetStatus(View.SnapEnabled ? "Kuvat tarttuvat reunoihin ja toisiinsa (Alt = ei tarttumista)." : "Tarttuminen pois käytöstä.", false);
    }

    bool IsSnapOn() => View.SnapEnabled;

    bool IsMeasureOn() => View.MeasureMode;

    void MenuZoomIn() => ZoomIn_Click(this, new RoutedEventArgs());

    void MenuZoomOut() => ZoomOut_Click(this, new RoutedEventArgs());

    void MenuZoomFit() => ZoomFit_Click(this, new RoutedEventArgs());

    void MenuPrint() => Print_Click(this, new RoutedEventArgs());

    bool CanPrint() => PrintButton.IsEnabled;

    void MenuPrintAll() => PrintAll_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Print All is available only when its button is both visible and enabled, because the button
    /// can be hidden.
    /// </summary>
    bool CanPrintAll() => PrintAllButton.Visibility == Visibility.Visible && PrintAllButton.IsEnabled;

    void MenuPrintPreview() => PrintPreview_Click(this, new RoutedEventArgs());

    void MenuDriver() => Press(DriverButton);

    bool CanDriver() => DriverButton.IsEnabled;

    void MenuTest() => Press(TestButton);

    bool CanTest() => TestButton.IsEnabled;

    void MenuCalibrate() => Press(CalibrateButton);

    bool CanCalibrate() => CalibrateButton.IsEnabled;

    void MenuSettings() => Settings_Click(this, new RoutedEventArgs());

    void MenuCheckUpdates() => CheckUpdates_Click(this, new RoutedEventArgs());

    void RefreshMenu(object sender, RoutedEventArgs e)
    {
        // Each callback registered in _menuRefresh runs in list order.
        foreach (var refresh in _menuRefresh) refresh();
    }

    /// <summary>
    /// The field initializer captures the current override cursor before the constructor sets the
    /// wait cursor, and Dispose restores that captured cursor. Nested using blocks therefore unwind
    /// to the right cursor in reverse order.
    /// </summary>
    private sealed class WaitCursor : IDisposable
    {
        readonly Cursor _previous = Mouse.OverrideCursor;

        public WaitCursor() => Mouse.OverrideCursor = Cursors.Wait;

        public void Dispose() => Mouse.OverrideCursor = _previous;
    }

    /// <summary>
    /// Exists hits the file system each time it is read, so the missing-file marker in ToString
    /// reflects the disk at display time.
    /// </summary>
    private sealed record TemplateEntry(string Path)
    {
        public bool Exists => File.Exists(Path);

        public override string ToString() => System.IO.Path.GetFileNameWithoutExtension(Path) + (Exists ? "" : " (ei löydy)");
    }
}
