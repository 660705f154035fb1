/*
 * Connects the main window to the update checker: it shows the version, mirrors the
 * automatic-check setting and starts UpdateController. Through IUpdateHost the controller reaches
 * the owner window, settings, status line and error display. WorkInProgress reports unsaved
 * changes, a running download or enlargement, or other busy work.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Caldaren.Core;

namespace Caldaren.App;

public partial class MainWindow
{
    private void InitUpdates()
    {
        VersionButton.Content = $"Caldaren {UpdateController.AppVersion}";
        Logo.ToolTip = $"Caldaren {UpdateController.AppVersion}";
        AutoUpdateMenu.IsChecked = _settings.CheckUpdates;
        _updates = new(this);
        _updates.Start();
    }

    private void Version_Click(object sender, RoutedEventArgs e)
    {
        var menu = VersionButton.ContextMenu;
        menu.PlacementTarget = VersionButton;
        menu.Placement = PlacementMode.Top;
        // A left click opens the button's own context menu above it.
        menu.IsOpen = true;
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await _updates.CheckAsync(manual: true);

    private void AutoUpdate_Click(object sender, RoutedEventArgs e)
    {
        _settings.CheckUpdates = AutoUpdateMenu.IsChecked;
        SaveSettings();
    }

    /// <summary>
    /// Write errors from I/O or denied access are ignored; other exceptions propagate.
    /// </summary>
    public void SaveSettingsQuietly()
    {
        try
        {
            _store.SaveSettings(_settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    Window IUpdateHost.Owner => this;
    AppSettings IUpdateHost.Settings => _settings;
    void IUpdateHost.SetStatus(string text, bool warning) => SetStatus(text, warning);
    void IUpdateHost.ShowError(string title, Exception error) => ShowError(title, error);

    /// <summary>
    /// True while any of the three is true: unsaved edits, a token source in _loading, or _work
    /// busy.
    /// </summary>
    bool IUpdateHost.WorkInProgress => HasUnsavedChanges || _loading is not null || _work.IsBusy;
}
