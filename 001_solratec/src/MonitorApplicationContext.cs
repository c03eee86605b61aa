/*
 * Runs the program from a system-tray icon instead of a main window, so it keeps running until the
 * menu's Quit or Restart ends it. The constructor builds the tray icon, then the form and an
 * update notifier that both receive it, then a context menu for showing the form, toggling
 * always-on-top, opening an admin web page, forcing an update check, restarting or quitting. Once
 * set up, it starts a background query whose snapshot, if one comes back, rewrites the tray
 * tooltip. Dispose releases the updater, the tray icon and the form.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace SolraTec;

internal sealed class MonitorApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly MainForm _form;
    private readonly ToolStripMenuItem _topMostItem;
    private readonly MonitorUpdater _updater;

    public MonitorApplicationContext(bool startMinimized)
    {
        _tray = new NotifyIcon
        {
            Icon = LoadIcon(),
            Visible = true,
            Text = "SolraTec"
        };

        // The form and the notifier both take the tray icon, so the icon must exist before either
        // of them is built.
        _form = new MainForm(_tray);

        var notifier = new UpdateStatusNotifier(_tray, _form);
        _updater = new MonitorUpdater(notifier);
        // This item is created before BuildMenu so that the menu adds this same item, and its
        // checked state sets the form's TopMost.
        _topMostItem = new ToolStripMenuItem("Always on top") { CheckOnClick = true };
        _topMostItem.CheckedChanged += (_, _) =>
        {
            _form.TopMost = _topMostItem.Checked;
        };
        _tray.MouseClick += OnTrayClick;
        _tray.ContextMenuStrip = BuildMenu();

        // When starting minimized, the form is hidden as well, so only the tray icon shows.
        if (startMinimized)
        {
            _form.WindowState = FormWindowState.Minimized;
            _form.Hide();
        }
        else
        {
            ShowMain();
        }

        // The task is discarded, so the constructor returns without waiting for the snapshot.
        _ = PushLocalAgentHintAsync();
    }

    private async Task PushLocalAgentHintAsync()
    {
        var snap = await BelriNoPipeClient.TryGetSnapshotAsync(default);
        // With no snapshot, the tooltip keeps its default text.
        if (snap is null) return;
        _tray.Text = snap.Connected
            ? $"GALVITEC Monitor — {snap.Hostname} (agent online)"
            : $"GALVITEC Monitor — {snap.Hostname} (agent offline)";
    }

    private static Icon LoadIcon()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Icon lookup order is the first embedded resource whose name ends in monitor.ico
        // (case-insensitive), then an assets file beside the executable, then the stock
        // application icon.
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("monitor.ico", StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "assets", "monitor.ico");
            if (File.Exists(path)) return new Icon(path);
            return SystemIcons.Application;
        }

        using var stream = asm.GetManifestResourceStream(name);
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open monitor", null, (_, _) => ShowMain());
        menu.Items.Add(_topMostItem);
        menu.Items.Add("Open GALVITEC admin", null, (_, _) => OpenPortal());
        menu.Items.Add("Check for updates", null, (_, _) => _updater.RequestForceCheck());
        menu.Items.Add("Restart monitor", null, (_, _) => RestartApplication());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => ExitApplication());
        return menu;
    }

    private void OpenPortal()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://admin.portal.example/devices") { UseShellExecute = true });
        }
        catch
        {
            // Ignore launcher failures in constrained environments.
        }
    }

    private void OnTrayClick(object? sender, MouseEventArgs e)
    {
        // Only a left click opens the form; a right click shows the context menu instead.
        if (e.Button == MouseButtons.Left)
        {
            ShowMain();
        }
    }

    private void ShowMain()
    {
        // Setting Normal after Show restores a minimized window, and BringToFront and Activate
        // give it focus.
        _form.Show();
        _form.WindowState = FormWindowState.Normal;
        _form.BringToFront();
        _form.Activate();
    }

    private void ExitApplication()
    {
        // The icon is hidden first so it is taken out of the tray before the application exits.
        _tray.Visible = false;
        Application.Exit();
    }

    private void RestartApplication()
    {
        _tray.Visible = false;
        Application.Restart();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updater.Dispose();
            _tray.Visible = false;
            _tray.Dispose();
            _form.Dispose();
        }

        base.Dispose(disposing);
    }
}
