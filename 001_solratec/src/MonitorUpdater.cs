/*
 * Runs a background update check for the monitor: a timer starts CheckAsync one minute after
 * construction and then every 30 minutes, and RequestForceCheck runs the same check on demand,
 * reporting progress through the optional notifier. Each check finds the server URL and channel,
 * fetches the manifest, and compares that channel's version and generation counters with the
 * running assembly version and a persisted state file. When either is newer, it downloads the
 * installer, checks its SHA-256 hash and signer thumbprint, saves the new state and starts the
 * installer silently. The _busy flag keeps timer ticks and forced calls from running two checks at
 * once.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelriNo.Services;
using Microsoft.Win32;

namespace SolraTec;

/// <summary>
/// Polls the update server manifest for the configured channel and, when a newer build
/// or push is available, downloads, verifies and silently runs the installer.
/// </summary>
internal sealed class MonitorUpdater : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly System.Threading.Timer _timer;
    private readonly UpdateStatusNotifier? _notify;
    /// <summary>
    /// Zero when idle and one while a check runs; it is only changed through Interlocked.Exchange,
    /// so concurrent callers see a consistent value.
    /// </summary>
    private int _busy;

    public MonitorUpdater(UpdateStatusNotifier? notify = null)
    {
        _notify = notify;
        // The returned task is discarded, so CheckAsync must catch its own exceptions; the first
        // tick comes after StartupDelay and later ones every PollInterval.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(force: false), null, StartupDelay, PollInterval);
    }

    public void RequestForceCheck() => _ = CheckAsync(force: true);

    private async Task CheckAsync(bool force)
    {
        // Exchange sets the flag and returns its old value, so a second caller sees 1 and leaves
        // without clearing the flag that the running check resets in finally.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            // Timer checks stay silent on these early exits; only forced checks say why they
            // stopped.
            if (force)
                _notify?.Notify("GALVITEC Monitor", "Update check already in progress…", persist: false);
            return;
        }

        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var currentStr = current is not null ? $"{current.Major}.{current.Minor}.{current.Build}" : "0.0.0";

        try
        {
            if (force)
                _notify?.Notify("GALVITEC Monitor", "Checking for updates…", persist: false);

            var baseUrl = ResolveGalvitecApiUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                if (force)
                    _notify?.Notify("Update check failed", "Could not resolve update server URL.", persist: true);
                return;
            }

            var channel = ReadChannel();
            // A new client is created per check and disposed when it ends; the manifest path
            // starts with a slash, so it resolves against the host root and replaces any path in
            // the base address.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(30),
            };

            ManifestDto? manifest;
            try
            {
                manifest = await http.GetFromJsonAsync<ManifestDto>("/api/monitor-updates/manifest")
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (force)
                    _notify?.Notify("Update check failed", ex.Message, persist: true);
                return;
            }

            if (manifest is null)
            {
                if (force)
                    _notify?.Notify("Update check failed", "Update manifest was empty.", persist: true);
                return;
            }

            if (!manifest.Channels.TryGetValue(channel, out var ch))
            {
                if (force)
                    _notify?.Notify("Update check failed", $"Channel \"{channel}\" was not found.", persist: true);
                return;
            }

            var statePath = StatePath();
            var state = LoadState(statePath);
            // Either a higher channel version or an advanced generation counter starts an update,
            // so with equal versions a PushGeneration rising from 4 to 5 against the saved state
            // still triggers a download.
            var newerVersion = IsNewer(ch.Version, currentStr);
            var newerPush = manifest.PushGeneration > state.LastGeneration
                || ch.Generation > state.LastChannelGeneration;

            if (!newerVersion && !newerPush)
            {
                if (force)
                    _notify?.Notify("GALVITEC Monitor", $"Up to date — v{currentStr} ({channel})", persist: false);
                return;
            }

            if (force && newerVersion)
                _notify?.Notify("GALVITEC Monitor", $"Update available — v{ch.Version} (current v{currentStr})", persist: false);

            // From this point, failures are reported on every check, forced or not.
            var installer = await DownloadAsync(ch.Url).ConfigureAwait(false);
            if (installer is null)
            {
                _notify?.Notify("Update failed", "Could not download installer.", persist: true);
                return;
            }

            if (!VerifyHash(installer, ch.Sha256))
            {
                TryDelete(installer);
                _notify?.Notify("Update failed", "Installer hash mismatch.", persist: true);
                return;
            }

            // A manifest without a thumbprint fails this step instead of skipping it, and the
            // downloaded file is deleted.
            if (string.IsNullOrEmpty(ch.SignedByThumbprint) || !VerifySigner(installer, ch.SignedByThumbprint))
            {
                TryDelete(installer);
                _notify?.Notify("Update failed", "Code signature check failed.", persist: true);
                return;
            }

            // State is written before the installer starts, so the next poll no longer treats
            // these generations as newer, whether or not installation finishes.
            SaveState(statePath, new UpdateState(
                manifest.PushGeneration,
                ch.Generation,
                ch.Version,
                DateTimeOffset.UtcNow));

            _notify?.Notify("GALVITEC Monitor", $"Installing v{ch.Version}…", persist: false);
            SpawnInstaller(installer);
        }
        catch (Exception ex)
        {
            if (force)
                _notify?.Notify("Update check failed", ex.Message, persist: true);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Tries the HKLM registry value first, then galvitecApiUrl in www/config.json beside the
    /// executable, then a built-in default. Any read or parse error, including a non-string JSON
    /// value that makes GetString throw, falls through to the next source. Trailing slashes are
    /// trimmed.
    /// </summary>
    private static string? ResolveGalvitecApiUrl()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GalvitecHoldings\PipelineMonitor");
            if (key?.GetValue("GalvitecApiUrl") is string reg && !string.IsNullOrWhiteSpace(reg))
                return reg.TrimEnd('/');
        }
        catch { /* ignore */ }

        try
        {
            var cfgPath = Path.Combine(AppContext.BaseDirectory, "www", "config.json");
            if (File.Exists(cfgPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
                if (doc.RootElement.TryGetProperty("galvitecApiUrl", out var url))
                {
                    var u = url.GetString();
                    if (!string.IsNullOrWhiteSpace(u))
                        return u.TrimEnd('/');
                }
            }
        }
        catch { /* ignore */ }

        return "https://admin-api.pipeline-monitor.example";
    }

    /// <summary>
    /// Reads updateChannel from the same config.json; a missing file, a missing, blank or
    /// non-string property, or bad JSON all yield "stable".
    /// </summary>
    private static string ReadChannel()
    {
        try
        {
            var cfgPath = Path.Combine(AppContext.BaseDirectory, "www", "config.json");
            if (File.Exists(cfgPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
                if (doc.RootElement.TryGetProperty("updateChannel", out var ch))
                {
                    var s = ch.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        return s;
                }
            }
        }
        catch { /* ignore */ }

        return "stable";
    }

    /// <summary>
    /// Uses the machine-wide common application data folder, the same parent as the updates
    /// download folder.
    /// </summary>
    private static string StatePath()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(baseDir, "SolraTec", "update-state.json");
    }

    /// <summary>
    /// A missing, unreadable or unparsable file gives zero generations, so the first manifest with
    /// a positive generation counts as a new push.
    /// </summary>
    private static UpdateState LoadState(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new UpdateState(0, 0, "", null);
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<UpdateState>(json) ?? new UpdateState(0, 0, "", null);
        }
        catch
        {
            return new UpdateState(0, 0, "", null);
        }
    }

    /// <summary>
    /// Write failures are ignored; the installer still runs, and the next poll will treat the same
    /// generations as new again.
    /// </summary>
    private static void SaveState(string path, UpdateState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Clears earlier installer downloads and names the file after the last path segment of the
    /// URL. The body is streamed to disk once the headers arrive. Null is returned on any failure,
    /// including a non-success status.
    /// </summary>
    private static async Task<string?> DownloadAsync(string url)
    {
        try
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var updateDir = Path.Combine(baseDir, "SolraTec", "updates");
            Directory.CreateDirectory(updateDir);
            PurgeOldDownloads(updateDir);

            var file = Path.Combine(updateDir, Path.GetFileName(new Uri(url).AbsolutePath));

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            using var fs = File.Create(file);
            await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
            return file;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty expected hash fails. Bytes are rendered as hex without separators, so 0A 1B becomes
    /// "0A1B", and compared case-insensitively, so either case in the manifest matches.
    /// </summary>
    private static bool VerifyHash(string path, string expectedHex)
    {
        if (string.IsNullOrEmpty(expectedHex)) return false;
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        var hash = sha.ComputeHash(stream);
        var hex = BitConverter.ToString(hash).Replace("-", "");
        return string.Equals(hex, expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the signing certificate's thumbprint is compared. Spaces in the expected value are
    /// removed, so a copied "AB CD ..." form still matches. Any exception, such as from reading an
    /// unsigned file, yields false.
    /// </summary>
    private static bool VerifySigner(string path, string expectedThumbprint)
    {
        try
        {
            // The signature must match the file and chain to a trusted root before its signer counts.
            if (!Authenticode.IsTrusted(path)) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(
                cert.Thumbprint,
                expectedThumbprint.Replace(" ", ""),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The switches are Inno Setup's silent-install options, with a log written to the temp folder;
    /// the process handle is released at once and nothing waits for the installer to exit.
    /// </summary>
    private static void SpawnInstaller(string installerPath)
    {
        var log = Path.Combine(Path.GetTempPath(), "SolraTec-update.log");
        var psi = new ProcessStartInfo(installerPath, $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{log}\"")
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Version compares component by component, so 2.10.0 beats 2.9.0, and a remote 2.1 is older
    /// than current 2.1.0 because an undefined build counts below zero.
    /// </summary>
    private static bool IsNewer(string remote, string current)
    {
        // A pre-release or build suffix ("2.1.0-beta", "2.1.0+abc") compares by its numeric part;
        // a version that is not numeric at all is never newer.
        if (Version.TryParse(remote.Split('-', '+')[0], out var r) && Version.TryParse(current.Split('-', '+')[0], out var c))
            return r > c;
        return false;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* ignore */ }
    }

    /// <summary>
    /// Only files matching the installer name pattern are removed; a download with any other file
    /// name stays in the folder.
    /// </summary>
    private static void PurgeOldDownloads(string dir)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "SolraTec-Setup*.exe"))
                TryDelete(f);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// GetFromJsonAsync uses web serializer defaults, so these properties match camelCase JSON
    /// names case-insensitively.
    /// </summary>
    private sealed record ManifestDto(
        string DefaultChannel,
        long PushGeneration,
        DateTimeOffset? LastPushAt,
        Dictionary<string, ChannelDto> Channels);

    private sealed record ChannelDto(
        string Version,
        string Url,
        string Sha256,
        string SignedByThumbprint,
        DateTimeOffset PublishedAt,
        long Generation);

    /// <summary>
    /// Saved and loaded with default serializer options, so the file uses these PascalCase names.
    /// </summary>
    private sealed record UpdateState(
        long LastGeneration,
        long LastChannelGeneration,
        string LastVersion,
        DateTimeOffset? AppliedAt);

    /// <summary>
    /// Stops future ticks; a check that is already running continues to completion.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
