using System.Windows;
using Button = System.Windows.Controls.Button;

namespace Caldaren.App;

/// <summary>
/// Yksi taustatyö kerrallaan: Peruuta-painike näkyy työn ajan, ja tilarivi kertoo, kuinka pitkällä
/// työ on.
/// </summary>
public sealed class BackgroundWork
{
    private readonly Button _cancelButton;
    private readonly Action<string, bool> _setStatus;
    private CancellationTokenSource? _cancel;
    private string _title = "";
    private string _status = "";
    private int _total;

    public BackgroundWork(Button cancelButton, Action<string, bool> setStatus)
    {
        _cancelButton = cancelButton;
        _setStatus = setStatus;
        // The button means nothing while no work runs, so it is shown only between Begin and End.
        _cancelButton.Visibility = Visibility.Collapsed;
    }

    public bool IsBusy => _cancel != null;

    /// <summary>
    /// True when a job is already running. The user is told which one, so a second job is not
    /// started silently in its place.
    /// </summary>
    public bool ReportBusy()
    {
        if (_cancel == null) return false;
        _setStatus($"{_title} on vielä kesken. Odota tai peruuta se ensin.", true);
        return true;
    }

    /// <summary>
    /// Starts a job of <paramref name="total"/> steps. The caller owns the returned source and
    /// disposes it after <see cref="End"/>.
    /// </summary>
    public CancellationTokenSource Begin(string title, string status, int total)
    {
        _title = title;
        _status = status;
        _total = total;
        _cancel = new CancellationTokenSource();
        _cancelButton.ToolTip = $"Keskeyttää: {title} (Esc)";
        // IsCancel makes Esc click the button, so Esc cancels the job as the status texts promise.
        _cancelButton.IsCancel = true;
        _cancelButton.IsEnabled = true;
        _cancelButton.Visibility = Visibility.Visible;
        return _cancel;
    }

    /// <summary>Shows how many of the steps are done.</summary>
    public void Progress(int done)
    {
        // A progress report that arrives after cancelling must not overwrite the cancel message.
        if (_cancel == null || _cancel.IsCancellationRequested) return;
        _setStatus($"{_status}: {done} / {_total} valmiina…", false);
    }

    public void End()
    {
        // The source is forgotten but not disposed: the caller's using disposes it.
        _cancel = null;
        _cancelButton.IsCancel = false;
        _cancelButton.Visibility = Visibility.Collapsed;
    }

    public void Cancel()
    {
        if (_cancel == null || _cancel.IsCancellationRequested) return;
        _cancel.Cancel();
        // The job stops at its next check; until End the button stays but cannot be pressed twice.
        _cancelButton.IsEnabled = false;
        _setStatus($"{_title}: keskeytetään…", false);
    }
}
