/*
 * Declares the two contracts a host window gives its controllers: the owner window, settings,
 * status text and error reporting, plus document, background work, copies and page confirmation
 * for printing.
 */
using System.Windows;
using Caldaren.Core;

namespace Caldaren.App;

public interface IUpdateHost
{
    Window Owner { get; }
    AppSettings Settings { get; }
    void SaveSettingsQuietly();
    void SetStatus(string text, bool warning);
    void ShowError(string title, Exception error);
    /// <summary>
    /// When true, UpdateController leaves a downloaded installer in its folder instead of offering
    /// to install and close.
    /// </summary>
    bool WorkInProgress { get; }
}

public interface IPrintHost
{
    Window Owner { get; }
    AppSettings Settings { get; }
    PageDocument Document { get; }
    BackgroundWork Work { get; }
    void SetStatus(string text, bool warning);
    void ShowError(string title, Exception error);
    void SaveSettings();
    void SyncPageSettings();
    void RefreshAll();
    int ReadCopies();
    bool ConfirmResolution(IEnumerable<PageDocument> pages, string question);
}
