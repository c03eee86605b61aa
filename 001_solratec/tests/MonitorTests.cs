using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using BelriNo.Models;
using SolraTec;

namespace SolraTec.Tests;

// Windows Forms objects need a display: run under xvfb-run. The tests are synchronous and pump
// the test thread's message queue, where the form marshals its updates.
public class MonitorTests
{
    [Fact]
    public void GpuStatus_ListsEachProbeTargetWithItsError()
    {
        using var tray = new NotifyIcon();
        using var form = new MainForm(tray);

        var refresh = form.RefreshAsync();
        PumpUntil(() => refresh.IsCompleted);

        var rows = form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();
        Assert.Equal("LLM server: no GPUs reported", rows[0]);
        Assert.Contains(rows, r => r.StartsWith("Local GTX 1060 (gpu-host-1.example): unavailable — ") && r.Length > 60);
        Assert.Contains(rows, r => r.StartsWith("Field Laptop (laptop-01.example): unavailable — ") && r.Length > 60);
    }

    [Fact]
    public void UpdateCheck_UpToDate_ThenInstallerHashMismatch_ThenAlteredSignedInstaller()
    {
        var installer = Encoding.ASCII.GetBytes("not really an installer");
        var manifest = "";
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath == "/api/monitor-updates/manifest"
                    ? Encoding.UTF8.GetBytes(manifest)
                    : installer;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        var www = Path.Combine(AppContext.BaseDirectory, "www");
        Directory.CreateDirectory(www);
        File.WriteAllText(Path.Combine(www, "config.json"), $"{{\"galvitecApiUrl\":\"http://127.0.0.1:{port}\"}}");

        using var tray = new NotifyIcon();
        using var form = new MainForm(tray);
        using var updater = new MonitorUpdater(new UpdateStatusNotifier(tray, form));
        var status = form.Controls.OfType<Label>().Single();

        manifest = Manifest("1.0.0-beta", $"http://127.0.0.1:{port}/SolraTec-Setup-1.0.0.exe", "00");
        updater.RequestForceCheck();
        PumpUntil(() => tray.BalloonTipText.StartsWith("Up to date"));
        Assert.Equal("Up to date — v1.0.0 (stable)", tray.BalloonTipText);

        manifest = Manifest("9.9.9", $"http://127.0.0.1:{port}/SolraTec-Setup-9.9.9.exe", new string('0', 64));
        updater.RequestForceCheck();
        PumpUntil(() => status.Text.Length > 0);
        Assert.Equal("Update failed: Installer hash mismatch.", status.Text);

        installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "altered-signed-setup.exe"));
        using (var sha = System.Security.Cryptography.SHA256.Create())
            manifest = Manifest("9.9.9", $"http://127.0.0.1:{port}/SolraTec-Setup-9.9.9.exe",
                BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", ""), "00ACBA87BE2D15909AA0EF7E2F71F925A23E25C4");
        updater.RequestForceCheck();
        PumpUntil(() => !status.Text.Contains("hash mismatch"));
        Assert.Equal("Update failed: Code signature check failed.", status.Text);
    }

    [Fact]
    public async Task PipeClient_ReadsTheAgentSnapshot_AndNullWithoutAgent()
    {
        Assert.Null(await BelriNoPipeClient.TryGetSnapshotAsync(CancellationToken.None));

        var sent = new LocalSnapshot("dev-1", "host-a", "1.2.3", "Linux", true, "", "", DateTimeOffset.UtcNow,
            12.5, 40, false, [], [], [], []);
        using var server = new NamedPipeServerStream("BelriNo.LocalIpc", PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var json = JsonSerializer.SerializeToUtf8Bytes(sent);
            await server.WriteAsync(json, 0, json.Length);
            server.Dispose();
        });

        var got = await BelriNoPipeClient.TryGetSnapshotAsync(CancellationToken.None);
        await serve;

        Assert.NotNull(got);
        Assert.Equal("host-a", got!.Hostname);
        Assert.True(got.Connected);
    }

    private static string Manifest(string version, string url, string sha256, string thumbprint = "AB") =>
        "{\"defaultChannel\":\"stable\",\"pushGeneration\":0,\"channels\":{\"stable\":{" +
        $"\"version\":\"{version}\",\"url\":\"{url}\",\"sha256\":\"{sha256}\",\"signedByThumbprint\":\"{thumbprint}\"," +
        "\"publishedAt\":\"2026-01-01T00:00:00Z\",\"generation\":0}}}";

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static void PumpUntil(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(30))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
