using System.Windows.Forms;

namespace SolraTec;

/// <summary>
/// Shows <see cref="MonitorUpdater"/>'s messages as the tray's balloon tip; persistent ones also
/// stay in <see cref="MainForm"/>'s status line until the next one.
/// </summary>
internal sealed class UpdateStatusNotifier
{
    private readonly NotifyIcon _tray;
    private readonly MainForm _form;

    public UpdateStatusNotifier(NotifyIcon tray, MainForm form)
    {
        _tray = tray;
        _form = form;
    }

    /// <summary>Called from the updater's timer thread; marshals onto the form's UI thread.</summary>
    public void Notify(string title, string text, bool persist)
    {
        try
        {
            _form.BeginInvoke(new Action(() => Show(title, text, persist)));
        }
        catch (InvalidOperationException)
        {
            // The form is gone (the program is quitting): nothing left to show it on.
        }
    }

    private void Show(string title, string text, bool persist)
    {
        _tray.BalloonTipTitle = title;
        _tray.BalloonTipText = text;
        _tray.ShowBalloonTip(5000);
        if (persist)
            _form.SetStatus($"{title}: {text}");
    }
}
