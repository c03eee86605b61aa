/*
 * Keeps the running agent up to date by polling an update manifest and launching a verified
 * installer or replacement binary. A hosted loop waits two minutes after start, then runs one
 * update pass per poll interval. Hub pushes and RequestForceCheck can trigger extra passes that
 * skip the version check. Each pass resolves the manifest host, picks the configured channel and
 * tries a delta patch when one starts at the running version. Otherwise it downloads the full
 * installer and checks its SHA-256 and optional Authenticode signer before SpawnDetached hands off
 * to the platform-specific installer or swap script. A shared busy flag ensures only one pass runs
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BelriNo.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

public sealed class UpdaterService : BackgroundService
{
    /// <summary>
    /// Used when Updater:PollMinutes is missing or invalid.
    /// </summary>
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    // Fallback host when neither the Updater:BaseUrl config key nor the enrollment server URL is set.
    private const string DefaultUpdateBaseUrl = "https://api.agent-updates.example";

    private readonly ILogger<UpdaterService> _log;
    private readonly IIdentityStore _store;
    private readonly IConfiguration _cfg;
    private readonly HubManager _hub;
    /// <summary>
    /// Is 1 while a pass runs and 0 otherwise; it is read and written only through Interlocked.
    /// </summary>
    private int _busy;

    public UpdaterService(ILogger<UpdaterService> log, IIdentityStore store, IConfiguration cfg, HubManager hub)
    {
        _log = log; _store = store; _cfg = cfg; _hub = hub;
    }

    private TimeSpan PollInterval
    {
        get
        {
            // Updater:PollMinutes overrides the default polling cadence.
            var min = _cfg["Updater:PollMinutes"];
            // For example, "45" gives 45 minutes, while "0", "-5", "abc" or a missing key fall
            // back to 30 minutes.
            if (int.TryParse(min, out var m) && m > 0) return TimeSpan.FromMinutes(m);
            return DefaultPollInterval;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The push handler is registered before the startup delay, so hub pushes can run a forced
        // pass during those first two minutes, and they observe the host's stopping token.
        _hub.OnUpdatePush = async () => { await TryApplyAsync(force: true, stoppingToken); };
        // Cancellation during the delay ends the service quietly instead of surfacing as a faulted
        // background task.
        try { await Task.Delay(StartupDelay, stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // TryApplyAsync catches its own failures, so one bad pass never breaks the polling
            // loop.
            await TryApplyAsync(force: false, stoppingToken);
            try { await Task.Delay(PollInterval, stoppingToken); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// This is fire and forget with CancellationToken.None, so a forced check is not cancelled by
    /// host shutdown, and a failure only produces a warning.
    /// </summary>
    public void RequestForceCheck() => _ = Task.Run(async () => {
        try { await TryApplyAsync(force: true, CancellationToken.None); }
        catch (Exception ex) { _log.LogWarning(ex, "Force update check failed"); }
    });

    private async Task TryApplyAsync(bool force, CancellationToken ct)
    {
        // One pass at a time: a push or forced check during a pass would write the same download.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        // A call that finds a pass already running returns at once; it is not queued.
        try
        {
            var channel = _cfg["Updater:Channel"] ?? "stable";
            // Setting the channel to "off" in any letter case disables updating entirely.
            if (string.Equals(channel, "off", StringComparison.OrdinalIgnoreCase)) return;

            var id = _store.Load();
            // With no stored identity there is no enrollment server URL to fall back on, so the
            // pass does nothing.
            if (id is null) return;
            var baseUrl = ResolveUpdateBaseUrl(_cfg, id.ServerUrl);

            var manifest = await FetchManifest(baseUrl, _log, ct);
            if (manifest is null) return;
            // Channel keys are matched with the dictionary's default comparer, so "Stable" does
            // not find a "stable" entry.
            if (!manifest.Channels.TryGetValue(channel, out var ch))
            {
                _log.LogWarning("Channel '{Channel}' missing from manifest", channel);
                return;
            }

            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
            // A forced pass reinstalls even when the manifest version is not newer.
            if (!IsNewer(ch.Version, current) && !force) return;

            _log.LogInformation("Update available: {New} (current {Current}, channel {Channel})",
                ch.Version, current, channel);

            // Delta patch path: only when the published patch starts at OUR currently
            // running version. Anything that fails here falls through to the full
            // download below — patching is strictly an optimization, never a
            // prerequisite for updating at all.
            if (ch.Patch is not null
                && string.Equals(ch.Patch.FromVersion, current, StringComparison.OrdinalIgnoreCase))
            {
                var patchedTarget = await TryPatchPathAsync(ch, ct);
                if (patchedTarget is not null)
                {
                    _log.LogInformation("Applied delta patch update -> {New} (spawning installer)", ch.Version);
                    SpawnDetached(patchedTarget);
                    return;
                }
                _log.LogInformation("Patch path unavailable/failed — falling back to full installer download");
            }

            // Once the patch path has been tried or skipped, a failed download ends the pass and
            // leaves the next attempt to the following poll.
            var tempPath = await Download(ch.Url, _log, ct);
            if (tempPath is null) return;

            if (!VerifyHash(tempPath, ch.Sha256))
            {
                _log.LogError("SHA256 mismatch on downloaded installer; aborting update");
                TryDelete(tempPath);
                return;
            }

            // An empty or missing thumbprint skips the signer check, and the hash check alone
            // guards the download.
            if (!string.IsNullOrEmpty(ch.SignedByThumbprint) && !VerifySigner(tempPath, ch.SignedByThumbprint))
            {
                _log.LogError("Authenticode signer thumbprint mismatch; aborting update");
                TryDelete(tempPath);
                return;
            }

            _log.LogInformation("Spawning installer: {Path}", tempPath);
            SpawnDetached(tempPath);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Updater pass failed");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Resolves the base URL update manifests are served from.
    /// Updater:BaseUrl config wins outright; otherwise the server URL from enrollment is used,
    /// and when that is empty too the built-in default host.</summary>
    internal static string ResolveUpdateBaseUrl(IConfiguration cfg, string enrollmentServerUrl)
    {
        var configured = cfg["Updater:BaseUrl"];
        // A whitespace-only setting counts as unset, so resolution moves to the next source.
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        if (!string.IsNullOrWhiteSpace(enrollmentServerUrl)) return enrollmentServerUrl;
        return DefaultUpdateBaseUrl;
    }

    private async Task<string?> TryPatchPathAsync(ChannelDto ch, CancellationToken ct)
    {
        try
        {
            // The caller has already checked that Patch is not null and that FromVersion matches
            // the running version.
            var patch = ch.Patch!;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BelriNo", "updates");
            Directory.CreateDirectory(dir);

            // The patch file is named after the last segment of the URL path, so the query string
            // is ignored and a repeated name overwrites the earlier file.
            var patchFile = Path.Combine(dir, Path.GetFileName(new Uri(patch.Url).AbsolutePath));
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(patch.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(patchFile);
                await resp.Content.CopyToAsync(fs, ct);
            }

            if (!VerifyHash(patchFile, patch.Sha256))
            {
                _log.LogWarning("Patch SHA256 mismatch; discarding patch, will fall back to full download");
                TryDelete(patchFile);
                return null;
            }

            var runningExe = Process.GetCurrentProcess().MainModule?.FileName;
            // Without the running executable's path there is nothing to patch, so the caller falls
            // back to the full download.
            if (string.IsNullOrEmpty(runningExe) || !File.Exists(runningExe)) return null;

            var patchedExe = Path.Combine(dir, $"BelriNo-{ch.Version}-patched.exe");
            // ch.Sha256 (the full installer's hash) is what the patched output is checked against.
            var ok = await PatchApplier.TryApplyAsync(runningExe, patchFile, ch.Sha256, patchedExe, _log, ct);
            // The downloaded patch is deleted whether or not applying it succeeded.
            TryDelete(patchFile);
            // The patched build is the full installer's bytes: it passes the same signer check.
            if (ok && !string.IsNullOrEmpty(ch.SignedByThumbprint) && !VerifySigner(patchedExe, ch.SignedByThumbprint))
            {
                _log.LogWarning("Authenticode signer check failed on the patched build; discarding patch");
                TryDelete(patchedExe);
                return null;
            }
            // Any null result here, or from the catch below, sends TryApplyAsync to the full
            // installer download.
            return ok ? patchedExe : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Patch download/apply failed");
            return null;
        }
    }

    private static async Task<ManifestDto?> FetchManifest(string serverUrl, ILogger log, CancellationToken ct)
    {
        // Any platform other than these three sends an empty os value.
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsLinux() ? "linux" : "";
        using var http = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            return await http.GetFromJsonAsync<ManifestDto>($"/api/agent-updates/manifest?os={os}", ct);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Update manifest fetch failed: {Url}", serverUrl);
            return null;
        }
    }

    internal static async Task<string?> Download(string url, ILogger log, CancellationToken ct)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BelriNo", "updates");
            Directory.CreateDirectory(dir);
            // As with patches, the local name comes from the URL path alone, and File.Create
            // truncates any earlier download with the same name.
            var filename = Path.GetFileName(new Uri(url).AbsolutePath);
            var dst = Path.Combine(dir, filename);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(dst);
            await resp.Content.CopyToAsync(fs, ct);
            return dst;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Update download failed: {Url}", url);
            return null;
        }
    }

    internal static bool VerifyHash(string path, string expectedHex)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        var actual = sha.ComputeHash(fs);
        // ToHexString returns uppercase hex, so the case-insensitive compare also accepts a
        // lowercase manifest hash; a null expected value never matches.
        return string.Equals(Convert.ToHexString(actual), expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool VerifySigner(string path, string expectedThumbprint)
    {
        // Off Windows no Authenticode check is possible, so any non-empty thumbprint causes the
        // download to be rejected.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The signature must match the file and chain to a trusted root before its signer counts.
            if (!Authenticode.IsTrusted(path)) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // Spaces are removed from the expected thumbprint, so "AB CD ..." matches the compact
            // form that X509Certificate2 reports.
            return string.Equals(cert.Thumbprint, expectedThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure, such as an unsigned file, counts as a mismatch and never as a pass.
            return false;
        }
    }

    private static void SpawnDetached(string downloadedPath)
    {
        if (OperatingSystem.IsWindows())
        {
            // Launch the installer silently through a detached `cmd start`.
            var psi = new ProcessStartInfo("cmd.exe")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            psi.ArgumentList.Add("/d");
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add("start");
            // start treats its first quoted argument as a window title, and ArgumentList quotes a
            // path that contains spaces, so without this empty title the installer path would be
            // taken as the title.
            psi.ArgumentList.Add("");  // window title (empty)
            psi.ArgumentList.Add("/min");
            psi.ArgumentList.Add(downloadedPath);
            psi.ArgumentList.Add("/VERYSILENT");
            psi.ArgumentList.Add("/SUPPRESSMSGBOXES");
            psi.ArgumentList.Add("/NORESTART");
            // %TEMP% is passed through literally so that cmd expands it when it runs the command.
            psi.ArgumentList.Add("/LOG=%TEMP%\\BelriNo-update.log");
            Process.Start(psi)?.Dispose();
        }
        else
        {
            try
            {
                // If the module path is unavailable, a fixed install path is used as the
                // replacement target.
                var current = Process.GetCurrentProcess().MainModule?.FileName ?? "/opt/belrino/BelriNo";
                var restartCmd = OperatingSystem.IsMacOS()
                    ? "launchctl kickstart -k system/com.majicholdings.belrino"
                    : "systemctl restart belrino";
                // The script backs up the running binary, swaps in the new one and restarts the service.
                var lines = new[]
                {
                    "#!/bin/sh",
                    "sleep 3",
                    "chmod +x " + Quote(downloadedPath) + " 2>/dev/null",
                    $"cp -f {Quote(current)} {Quote(current + ".bak")} 2>/dev/null",
                    $"cp -f {Quote(downloadedPath)} {Quote(current)}",
                    "chmod +x " + Quote(current),
                    restartCmd,
                };
                // The script keeps a .bak copy of the current binary and waits three seconds after
                // launch before it overwrites anything.
                var script = string.Join("\n", lines) + "\n";
                var scriptPath = Path.Combine(Path.GetTempPath(), $"belrino-update-{Guid.NewGuid():N}.sh");
                File.WriteAllText(scriptPath, script);

                var chmod = new ProcessStartInfo("chmod")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                chmod.ArgumentList.Add("+x");
                chmod.ArgumentList.Add(scriptPath);
                // The script must be executable before setsid runs it; the wait is capped at five
                // seconds.
                Process.Start(chmod)?.WaitForExit(5000);

                // setsid detaches the script from our process tree so it survives our exit.
                var psi = new ProcessStartInfo("setsid")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                };
                psi.ArgumentList.Add(scriptPath);
                Process.Start(psi)?.Dispose();
            }
            catch
            {
                try
                {
                    // If the script cannot be written or started, this fallback copies the
                    // download over the running binary directly and then exits the process with
                    // code 0.
                    var current = Process.GetCurrentProcess().MainModule?.FileName ?? "/opt/belrino/BelriNo";
                    File.Copy(downloadedPath, current, true);
                    Environment.Exit(0);
                }
                catch { }
            }
        }
    }

    internal static bool IsNewer(string remote, string current)
    {
        // A pre-release or build suffix ("2.1.0-beta", "2.1.0+abc") compares by its numeric part;
        // a version that is not numeric at all is never newer.
        if (Version.TryParse(remote.Split('-', '+')[0], out var r) && Version.TryParse(current.Split('-', '+')[0], out var c)) return r > c;
        return false;
    }

    internal static void TryDelete(string path)
    {
        // A failed delete is ignored, so leftover files in the updates folder are possible.
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// These records are the JSON shape of the manifest returned by FetchManifest, with channels
    /// keyed by name.
    /// </summary>
    internal sealed record ManifestDto(string DefaultChannel, Dictionary<string, ChannelDto> Channels);
    internal sealed record ChannelDto(string Version, string Url, string Sha256, string? SignedByThumbprint, DateTimeOffset PublishedAt,
        PatchDto? Patch);
    // Patch.Sha256 verifies the downloaded patch file itself.
    internal sealed record PatchDto(string FromVersion, string Url, string Sha256, long SizeBytes);

    /// <summary>
    /// Single-quotes the value for sh and writes each embedded quote as '\''; for example, O'Brien
    /// becomes 'O'\''Brien'.
    /// </summary>
    private static string Quote(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";
}
