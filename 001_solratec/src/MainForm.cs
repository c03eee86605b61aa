using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace SolraTec;

/// <summary>
/// The monitor window: one row per GPU that <see cref="GpuProbeService"/> reports for the LLM
/// server and each GPU host (or the host's error), reloaded when shown and on a fixed interval,
/// with a status line that keeps the last persistent update message.
/// </summary>
internal sealed class MainForm : Form
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);

    private readonly ListBox _rows = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = (int)RefreshInterval.TotalMilliseconds };
    private bool _loading;

    public MainForm(NotifyIcon tray)
    {
        Text = "GALVITEC Monitor";
        Icon = tray.Icon;
        ClientSize = new Size(720, 360);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_rows);
        Controls.Add(_status);

        _timer.Tick += async (_, _) => await RefreshAsync();
        Shown += async (_, _) =>
        {
            _timer.Start();
            await RefreshAsync();
        };

        // Create the handle now so UpdateStatusNotifier can marshal onto this thread
        // even while the window has never been shown (--minimized).
        _ = Handle;
    }

    public void SetStatus(string text) => _status.Text = text;

    public async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var probe = JsonSerializer.SerializeToElement(await GpuProbeService.ProbeAllAsync(CancellationToken.None));
            ShowRows(FormatRows(probe));
        }
        catch (Exception ex)
        {
            ShowRows(new[] { "GPU probe failed: " + ex.Message });
        }
        finally
        {
            _loading = false;
        }
    }

    private void ShowRows(IEnumerable<string> rows)
    {
        _rows.BeginUpdate();
        _rows.Items.Clear();
        foreach (var row in rows)
            _rows.Items.Add(row);
        _rows.EndUpdate();
    }

    private static IEnumerable<string> FormatRows(JsonElement probe)
    {
        var llm = probe.GetProperty("llm");
        yield return llm.GetArrayLength() == 0 ? "LLM server: no GPUs reported" : "LLM server";
        foreach (var gpu in llm.EnumerateArray())
            yield return FormatGpu(gpu);

        foreach (var host in probe.GetProperty("hosts").EnumerateArray())
        {
            var name = $"{host.GetProperty("label").GetString()} ({host.GetProperty("host").GetString()})";
            if (!host.GetProperty("available").GetBoolean())
            {
                var error = host.GetProperty("error").GetString() ?? "no answer";
                yield return $"{name}: unavailable — {error.Replace("\r", "").Replace('\n', ' ')}";
                continue;
            }

            yield return $"{name}: online";
            foreach (var gpu in host.GetProperty("gpus").EnumerateArray())
                yield return FormatGpu(gpu);
        }
    }

    private static string FormatGpu(JsonElement gpu)
    {
        string Field(string name) => gpu.GetProperty(name).GetString() ?? "";
        var temperature = Field("temperature");
        return $"    GPU {Field("index")} {Field("name")} — {Field("utilization")} % util, "
            + $"{Field("memoryUsed")}/{Field("memoryTotal")} MiB"
            + (temperature.Length > 0 ? $", {temperature} °C" : "");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close only hides the window; Quit in the tray ends the program.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _timer.Dispose();

        base.Dispose(disposing);
    }
}
