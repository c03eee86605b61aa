using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelriNo.Services;

/// <summary>
/// Keeps the MajiChat client current the way <see cref="UpdaterService"/> keeps the agent current:
/// polls <c>/api/majichat-updates/manifest</c> on the MajiChat:Channel channel and, when a version
/// newer than the one it last installed is published, downloads the installer, checks its SHA-256
/// (and signer where one is named) and runs it silently. The installed version is kept in
/// majichat-state.json beside the identity.
/// </summary>
public sealed class MajiChatUpdater(ILogger<MajiChatUpdater> log, IIdentityStore store, IConfiguration cfg) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);
    private const string ManifestPath = "/api/majichat-updates/manifest";

    private static string StatePath => Path.Combine(PlatformPaths.IdentityDirectory, "majichat-state.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(StartupDelay, stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            await TryUpdateAsync(stoppingToken);
            try { await Task.Delay(PollInterval, stoppingToken); } catch (OperationCanceledException) { return; }
        }
    }

    internal async Task TryUpdateAsync(CancellationToken ct)
    {
        try
        {
            var channel = cfg["MajiChat:Channel"] ?? "stable";
            var id = store.Load();
            if (id is null) return;

            using var http = new HttpClient
            {
                BaseAddress = new Uri(UpdaterService.ResolveUpdateBaseUrl(cfg, id.ServerUrl)),
                Timeout = TimeSpan.FromSeconds(20),
            };
            var manifest = await http.GetFromJsonAsync<UpdaterService.ManifestDto>(ManifestPath, ct);
            if (manifest is null) return;
            if (!manifest.Channels.TryGetValue(channel, out var ch))
            {
                log.LogWarning("MajiChat channel '{Channel}' missing from manifest", channel);
                return;
            }

            var installed = LoadState()?.Version ?? "0.0.0";
            if (!UpdaterService.IsNewer(ch.Version, installed)) return;
            log.LogInformation("MajiChat update available: {New} (installed {Installed}, channel {Channel})",
                ch.Version, installed, channel);

            var installer = await UpdaterService.Download(ch.Url, log, ct);
            if (installer is null) return;
            if (!UpdaterService.VerifyHash(installer, ch.Sha256))
            {
                log.LogError("SHA256 mismatch on downloaded MajiChat installer; aborting update");
                UpdaterService.TryDelete(installer);
                return;
            }
            if (!string.IsNullOrEmpty(ch.SignedByThumbprint) && !UpdaterService.VerifySigner(installer, ch.SignedByThumbprint))
            {
                log.LogError("MajiChat installer signer thumbprint mismatch; aborting update");
                UpdaterService.TryDelete(installer);
                return;
            }

            var exitCode = await RunInstallerAsync(installer, ct);
            UpdaterService.TryDelete(installer);
            if (exitCode != 0)
            {
                log.LogWarning("MajiChat installer {Version} exited with {ExitCode}", ch.Version, exitCode);
                return;
            }
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new MajiChatState(ch.Version, DateTimeOffset.UtcNow)));
            log.LogInformation("MajiChat {Version} installed", ch.Version);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "MajiChat updater pass failed");
        }
    }

    private static async Task<int> RunInstallerAsync(string installer, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var psi = new ProcessStartInfo(installer) { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("/VERYSILENT");
        psi.ArgumentList.Add("/SUPPRESSMSGBOXES");
        psi.ArgumentList.Add("/NORESTART");
        using var proc = Process.Start(psi)!;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(InstallTimeout);
        try
        {
            await proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            UpdaterService.TryDelete(installer);
            throw;
        }
        return proc.ExitCode;
    }

    private static MajiChatState? LoadState()
    {
        try
        {
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<MajiChatState>(File.ReadAllText(StatePath)) : null;
        }
        catch
        {
            return null;
        }
    }

    private sealed record MajiChatState(string Version, DateTimeOffset InstalledAt);
}
