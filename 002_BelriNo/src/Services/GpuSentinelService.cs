/*
 * Runs a background loop that, on each cycle, probes GPUs and NPUs through external tools, WMI
 * queries and performance counters, stores the result as the shared snapshot exposed by Latest,
 * and then may POST it as JSON. ExecuteAsync decides for each cycle whether to post by checking
 * how recently a tray sidecar log file was modified. It then calls SendHeartbeatAsync, which
 * refreshes the snapshot before it decides whether to send anything. DetectGpus tries nvidia-smi
 * first and falls back to the per-OS probe only when nvidia-smi yields nothing, while DetectNpus
 * dispatches on the OS alone. Each probe catches its own failures and returns a possibly empty
 * list, so a failed probe shows up as missing hardware rather than as a failed cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

/// <summary>
/// GpuSentinelService
///
/// BEHAVIOR:
///   - Every Sentinel:LoopIntervalSec seconds, probes GPUs (nvidia-smi → WMI/lspci/
///     system_profiler fallback) + NPUs (Windows PnpEntity / Apple Neural Engine),
///     assembles a hardware snapshot, caches it locally AND POSTs it with Bearer
///     auth to Sentinel:HeartbeatUrl, or else to each GeneralApiBases + HeartbeatPath
///     until one responds.
///   - Local snapshot (`Latest`) is exposed via a singleton accessor so
///     PoolNodeApi can serve freshly-probed GPU data without
///     duplicating the probe logic.
///   - The POST is skipped for a cycle while the tray's sidecar log is fresh.
///
/// CONFIG:
///   Sentinel:Enabled              (default true — set false to disable)
///   Sentinel:LoopIntervalSec      (default 15, delay floored at 5s)
///   Sentinel:Token                (overrides Agent:MasterEnrollmentToken for POST auth)
///   Sentinel:HeartbeatUrl         (single explicit heartbeat target)
///
/// OUTPUT PAYLOAD SHAPE:
///   { "node":"<machine_name>", "ts":"ISO8601Z", "sentinel_version":"2.0.0-merged-agent",
///     "uptime_sec":<N>, "gpus":[...], "npus":[...], "errors":[] }
/// </summary>
public sealed class GpuSentinelService : BackgroundService
{
    // Heartbeat bases used when no explicit Sentinel:HeartbeatUrl is set:
    // production first, staging second.
    private static readonly string[] GeneralApiBases = new[]
    {
        "https://api.agenthub.example",
        "https://testapi.agenthub.example",
    };

    // Agent-authed heartbeat endpoint (Authorization: Bearer <token>).
    private const string HeartbeatPath = "/api/v1/sentinel/heartbeat";

    /// <summary>
    /// Reported as sentinel_version in every posted payload and logged once at startup; it is fixed
    /// here rather than read from the assembly.
    /// </summary>
    private const string SentinelVersion = "2.0.0-merged-agent";

    private readonly ILogger<GpuSentinelService> _log;
    private readonly IConfiguration _cfg;
    /// <summary>
    /// Used to create a fresh HttpClient on every send, so no client instance is kept between
    /// cycles.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    private readonly IIdentityStore _store;

    // Latest snapshot. Volatile so PoolNodeApi reads see writes.
    private volatile SentinelSnapshot _last = SentinelSnapshot.Empty;

    /// <summary>
    /// Returns whatever the most recent cycle stored, including cycles whose POST was skipped. It
    /// stays SentinelSnapshot.Empty until the first cycle runs, and for the whole process lifetime
    /// if Sentinel:Enabled is false.
    /// </summary>
    public SentinelSnapshot Latest => _last;

    public GpuSentinelService(
        ILogger<GpuSentinelService> log,
        IConfiguration cfg,
        IHttpClientFactory httpFactory,
        IIdentityStore store)
    {
        _log = log;
        _cfg = cfg;
        _httpFactory = httpFactory;
        _store = store;
    }

    /// <summary>
    /// Each iteration runs one full cycle and then waits. The interval therefore runs from the end
    /// of one cycle to the start of the next, and probe time (a one-second counter sample on
    /// Windows, plus whatever the external tools take) adds to it.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A missing key counts as true. Only an explicit false stops the service, in which case
        // this method returns at once and no probing ever happens.
        var enabled = _cfg.GetValue<bool>("Sentinel:Enabled", defaultValue: true);
        if (!enabled)
        {
            _log.LogInformation("GpuSentinelService disabled via config (Sentinel:Enabled=false).");
            return;
        }

        // Read without a floor: the raw value sets the sidecar freshness window, while the delay
        // below applies its own 5-second floor.
        var loopIntervalSec = _cfg.GetValue<int>("Sentinel:LoopIntervalSec", 15);
        _log.LogInformation("GpuSentinelService starting (interval={Interval}s, version={Version}).",
            loopIntervalSec, SentinelVersion);

        // Cancellation is seen here at the top of each iteration, and also through the token
        // passed to the HTTP send and to the delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The tray's sentinel sidecar posts the same heartbeat. When its
                // log file is being actively written we skip our POST for that
                // cycle to avoid duplicates; otherwise we keep posting as a
                // fallback (e.g. on a node without the tray installed).
                if (TraySidecarLooksActive(loopIntervalSec))
                {
                    _log.LogDebug("GpuSentinelService: galvitec-tray's sentinel_sidecar looks active -- skipping this cycle's POST to avoid a duplicate heartbeat.");
                    // With post false the probes still run and Latest is still refreshed; only the
                    // network send is skipped.
                    await SendHeartbeatAsync(stoppingToken, post: false);
                }
                else
                {
                    await SendHeartbeatAsync(stoppingToken);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the cycle, including one from the probes, is logged here and
                // the loop goes on to the delay, so one bad cycle does not stop the service.
                _log.LogWarning(ex, "GpuSentinelService heartbeat cycle failed");
            }

            try
            {
                // Example: LoopIntervalSec 15 waits 15 seconds, while a value of 2, 0 or any
                // negative number waits 5.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, loopIntervalSec)), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the delay ends the loop, and the exception is swallowed so the hosted
                // service stops without faulting.
                break;
            }
        }
    }

    /// <summary>
    /// Detect whether the tray's `sentinel_sidecar` log file has been
    /// written to within four times the configured heartbeat interval (with
    /// a 30s floor). On Windows every user profile's LocalAppData is checked;
    /// elsewhere the current HOME's ~/.local/share.
    /// </summary>
    private bool TraySidecarLooksActive(int intervalSec)
    {
        // Any I/O or permission error while listing folders or reading timestamps lands in the
        // catch below and counts as not active, which means this service posts.
        try
        {
            // Enumerate every user under %SystemDrive%\Users and check each
            // one's tray log dir; first hit that's been modified recently wins.
            var candidates = new List<string>();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Built by concatenating the SystemDrive variable with "\Users". Every
                // subdirectory found there becomes a candidate, whether or not it belongs to a
                // real user profile.
                var usersRoot = Environment.GetEnvironmentVariable("SystemDrive") + "\\Users";
                if (Directory.Exists(usersRoot))
                {
                    foreach (var userDir in Directory.GetDirectories(usersRoot))
                    {
                        candidates.Add(Path.Combine(
                            userDir, "AppData", "Local",
                            "com.ellabex.tray", "sentinel-logs"));
                    }
                }
            }
            else
            {
                // On non-Windows hosts only the HOME of the account running this service is
                // checked, so a tray running under another account is not seen.
                var home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                {
                    candidates.Add(Path.Combine(
                        home, ".local", "share", "com.ellabex.tray", "sentinel-logs"));
                }
            }

            // Example: an interval of 15 gives a 60-second window, while an interval of 5 gives
            // 20, which is raised to the 30-second floor.
            var window = TimeSpan.FromSeconds(Math.Max(30, intervalSec * 4));
            // Candidates are checked in order, and the first log file written within the window
            // returns true; directories without the file are skipped.
            foreach (var logDir in candidates)
            {
                var logFile = Path.Combine(logDir, "gpu-sentinel-sidecar.log");
                if (!File.Exists(logFile)) continue;
                // Both times are UTC, so local clock-zone changes do not affect the age. A
                // timestamp in the future gives a negative age and also counts as fresh.
                var lastWrite = File.GetLastWriteTimeUtc(logFile);
                if (DateTime.UtcNow - lastWrite < window) return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "TraySidecarLooksActive probe failed -- defaulting to 'not active' (this service will post).");
            return false;
        }
    }

    /// <summary>
    /// Probing and the snapshot update come before every early return, so Latest stays current when
    /// the POST is skipped for the sidecar, skipped for a missing token, or fails on every target.
    /// </summary>
    private async Task SendHeartbeatAsync(CancellationToken ct, bool post = true)
    {
        // The fallback applies only when Sentinel:Token is absent. An empty or whitespace
        // Sentinel:Token is kept, and the POST is then skipped by the check below.
        var token = _cfg["Sentinel:Token"] ?? _cfg["Agent:MasterEnrollmentToken"];
        var gpus = DetectGpus();
        var npus = DetectNpus();
        // Seconds elapsed since the StartTime field at the bottom of this class, with fractions
        // truncated by the cast. This is time since the type was initialized in this process, not
        // machine uptime.
        var uptimeSec = (int)(DateTimeOffset.UtcNow - StartTime).TotalSeconds;
        var nodeName = Environment.MachineName;

        // Update the singleton snapshot for PoolNodeApi to read.
        _last = new SentinelSnapshot(
            Node: nodeName,
            Ts: DateTimeOffset.UtcNow,
            UptimeSec: uptimeSec,
            Gpus: gpus,
            Npus: npus);
        if (!post) return;

        if (string.IsNullOrWhiteSpace(token))
        {
            _log.LogDebug(
                "GpuSentinelService: no Sentinel token configured -- " +
                "skipping POST (local snapshot still updated for tray/PoolNodeApi).");
            return;
        }

        // The snake_case property names serialize unchanged under the default JsonSerializer
        // options, and @class is emitted as "class". ts takes a fresh UtcNow at whole-second
        // precision, so it can differ slightly from the snapshot's Ts, and errors is always an
        // empty array.
        var payload = new
        {
            node = nodeName,
            ts = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            sentinel_version = SentinelVersion,
            uptime_sec = uptimeSec,
            gpus = gpus.Select(g => new
            {
                index = g.Index,
                name = g.Name,
                vendor = g.Vendor,
                vram_total_mb = g.VramTotalMb,
                vram_used_mb = g.VramUsedMb,
                util_pct = g.UtilPct,
                driver = g.Driver,
            }).ToArray(),
            npus = npus.Select(n => new
            {
                name = n.Name,
                @class = n.Class,
                status = n.Status,
            }).ToArray(),
            errors = Array.Empty<object>(),
        };

        // Resolve heartbeat URL(s). An explicit Sentinel:HeartbeatUrl wins
        // (single target). Otherwise fan out over GeneralApiBases + HeartbeatPath.
        var explicitUrl = _cfg["Sentinel:HeartbeatUrl"];
        var targetUrls = !string.IsNullOrWhiteSpace(explicitUrl)
            ? new[] { explicitUrl! }
            : GeneralApiBases.Select(b => b + HeartbeatPath).ToArray();

        var client = _httpFactory.CreateClient();
        // The timeout applies to each attempt, so with two unreachable targets a cycle can spend
        // about 30 seconds here before the final warning.
        client.Timeout = TimeSpan.FromSeconds(15);

        Exception? lastEx = null;
        // Targets are tried in order, and the loop ends at the first one that returns any HTTP
        // response.
        foreach (var url in targetUrls)
        {
            try
            {
                // A new request message and content are built for each attempt, because an
                // HttpRequestMessage cannot be sent twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");
                // No status check follows the send. A 401 or 500 from the first target still ends
                // the loop and is logged at debug level with its code. Only exceptions such as a
                // DNS failure, a refused connection, a timeout or cancellation move on to the next
                // target.
                using var resp = await client.SendAsync(req, ct);
                _log.LogDebug(
                    "Sentinel heartbeat ok node={Node} url={Url} http={Status} " +
                    "gpus={Gpus} npus={Npus}",
                    nodeName, url, (int)resp.StatusCode, gpus.Count, npus.Count);
                return;
            }
            catch (Exception ex)
            {
                // Only the last exception is kept for the final warning; earlier ones appear only
                // in the debug log.
                lastEx = ex;
                _log.LogDebug(ex, "Sentinel heartbeat failed url={Url} -- trying next base if any", url);
            }
        }
        // All bases failed.
        _log.LogWarning(lastEx, "Sentinel heartbeat failed on all bases node={Node}", nodeName);
    }

    // ----- GPU detection -----
    //
    // nvidia-smi first (best fidelity for NVIDIA). If unavailable or returns
    // no GPUs, fall through to vendor-neutral paths:
    //   Windows  — WMI Win32_VideoController (AdapterRAM, DriverVersion;
    //              utilization via PerformanceCounter "GPU Engine")
    //   Linux    — lspci (best-effort name + vendor; VRAM/utilization
    //              left 0 since vendor-neutral Linux APIs vary)
    //   macOS    — system_profiler SPDisplaysDataType -json

    private List<GpuStat> DetectGpus()
    {
        // A non-empty nvidia-smi result replaces the OS probe entirely, so on a host with NVIDIA
        // cards plus another GPU, only the NVIDIA cards are reported.
        var nvidiaList = TryNvidiaSmi();
        if (nvidiaList.Count > 0) return nvidiaList;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return DetectGpusWindowsVendorNeutral();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return DetectGpusMac();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return DetectGpusLinuxFallback();

        // On any other OS no GPUs are reported.
        return new List<GpuStat>();
    }

    private List<GpuStat> TryNvidiaSmi()
    {
        var list = new List<GpuStat>();
        try
        {
            // CSV output without header or units gives one line per GPU, such as "0, Example GPU,
            // 16376, 512, 7": index, name, total MB, used MB and utilization percent.
            var psi = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=index,name,memory.total,memory.used,utilization.gpu " +
                            "--format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return list;
            // Both streams are drained asynchronously before the wait so the child cannot block on
            // a full pipe buffer; the stderr content is discarded.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            // After five seconds the process is killed and an empty list is returned, which lets
            // DetectGpus fall back to the OS-specific probe.
            if (!proc.WaitForExit(5000)) { proc.Kill(); return list; }
            var output = outputTask.GetAwaiter().GetResult();
            // A nonzero exit code also yields an empty list, with the same fallback.
            if (proc.ExitCode != 0) return list;

            foreach (var line in output.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                // Lines with fewer than five fields are dropped, and any numeric field that fails
                // to parse becomes 0 rather than dropping the GPU.
                var parts = trimmed.Split(',').Select(p => p.Trim()).ToArray();
                if (parts.Length < 5) continue;
                list.Add(new GpuStat(
                    Index: int.TryParse(parts[0], out var idx) ? idx : 0,
                    Name: parts[1],
                    Vendor: "NVIDIA",
                    VramTotalMb: int.TryParse(parts[2], out var mt) ? mt : 0,
                    VramUsedMb:  int.TryParse(parts[3], out var mu) ? mu : 0,
                    UtilPct:     int.TryParse(parts[4], out var up) ? up : 0));
            }
        }
        catch
        {
            // nvidia-smi not present — normal on non-NVIDIA hosts.
        }
        return list;
    }

    private List<GpuStat> DetectGpusWindowsVendorNeutral()
    {
        // This guard lets the call to the Windows-only Impl method pass the platform-compatibility
        // analyzer; DetectGpus has already checked the OS at runtime.
        if (!OperatingSystem.IsWindows()) return new List<GpuStat>();
        return DetectGpusWindowsVendorNeutralImpl();
    }

    /// <summary>
    /// Indexes follow lspci output order starting at 0, and VRAM and utilization are always 0 on
    /// this path.
    /// </summary>
    private List<GpuStat> DetectGpusLinuxFallback()
    {
        var list = new List<GpuStat>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "lspci",
                Arguments = "-mm",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return list;
            // ReadToEnd returns once lspci closes its output. The five-second wait that follows
            // only bounds the exit after that, and its result is not checked.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            int idx = 0;
            foreach (var line in output.Split('\n'))
            {
                // Only display-class devices are kept, and the match on the class text is
                // case-sensitive.
                if (!line.Contains("VGA compatible controller") &&
                    !line.Contains("3D controller")) continue;
                var vendor = "Unknown";
                if (line.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) vendor = "NVIDIA";
                else if (line.Contains("Intel", StringComparison.OrdinalIgnoreCase)) vendor = "Intel";
                else if (line.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("ATI")) vendor = "AMD";  // case-sensitive: "compatible" holds "ati"
                list.Add(new GpuStat(
                    Index: idx++,
                    Name: line.Trim(),
                    Vendor: vendor,
                    VramTotalMb: 0, VramUsedMb: 0, UtilPct: 0));
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "lspci fallback failed");
        }
        return list;
    }

    private List<GpuStat> DetectGpusMac()
    {
        var list = new List<GpuStat>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "system_profiler",
                Arguments = "SPDisplaysDataType -json",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return list;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            // Empty or non-JSON output makes Parse throw, and the catch then returns whatever was
            // collected, here an empty list.
            using var doc = JsonDocument.Parse(output);
            if (doc.RootElement.TryGetProperty("SPDisplaysDataType", out var displays))
            {
                int idx = 0;
                foreach (var d in displays.EnumerateArray())
                {
                    // A missing sppci_model and a JSON null value both end up as "Apple GPU".
                    var name = d.TryGetProperty("sppci_model", out var m) ? m.GetString() : "Apple GPU";
                    list.Add(new GpuStat(
                        Index: idx++,
                        Name: name ?? "Apple GPU",
                        Vendor: "Apple",
                        VramTotalMb: 0, VramUsedMb: 0, UtilPct: 0));
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "system_profiler GPU probe failed");
        }
        return list;
    }

    /// <summary>
    /// Linux and other OSes report no NPUs.
    /// </summary>
    private List<NpuStat> DetectNpus()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return DetectNpusWindows();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return DetectNpusMac();
        return new List<NpuStat>();
    }

    private List<NpuStat> DetectNpusWindows()
    {
        if (!OperatingSystem.IsWindows()) return new List<NpuStat>();
        return DetectNpusWindowsImpl();
    }

    private List<NpuStat> DetectNpusMac()
    {
        try
        {
            // The Neural Engine entry rests solely on the reported OS architecture being Arm64.
            // Nothing is queried, and Status is always "OK".
            if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return new List<NpuStat>
                {
                    new NpuStat("Apple Neural Engine", Class: "NPU", Status: "OK"),
                };
            }
        }
        catch { }
        return new List<NpuStat>();
    }

    [SupportedOSPlatform("windows")]
    private List<GpuStat> DetectGpusWindowsVendorNeutralImpl()
    {
        var list = new List<GpuStat>();

        // 3D-engine utilization — capped at 100% across all engine instances.
        int? summedUtil = null;
        try
        {
            // Every instance of the category is summed, whichever adapter or engine it belongs to.
            var cat = new PerformanceCounterCategory("GPU Engine");
            var instanceNames = cat.GetInstanceNames();
            double sum = 0;
            // A fresh counter's first sample is always 0: prime every one, wait a second, then read.
            var counters = instanceNames.Select(i => new PerformanceCounter("GPU Engine", "Utilization Percentage", i, readOnly: true)).ToList();
            foreach (var c in counters) c.NextValue();
            Thread.Sleep(1000);
            foreach (var c in counters)
            {
                using (c) sum += c.NextValue();
            }
            // Example: instances reading 40, 50 and 30 sum to 120 and are capped at 100. If the
            // category is unavailable, summedUtil stays null and every adapter reports 0.
            summedUtil = (int)Math.Round(Math.Min(100.0, sum));
        }
        catch { /* counter not available */ }

        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT * FROM Win32_VideoController");

            int idx = 0;
            foreach (var obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;

                var vendor = "Unknown";
                // The vendor patterns are tested in the order NVIDIA, Intel, AMD, and the first
                // match wins, so a name matching several patterns takes the earliest vendor.
                if (System.Text.RegularExpressions.Regex.IsMatch(name,
                    "NVIDIA|GeForce|RTX|GTX|Quadro|Tesla", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    vendor = "NVIDIA";
                else if (System.Text.RegularExpressions.Regex.IsMatch(name,
                    "Intel|Arc|Iris|UHD|HD Graphics", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    vendor = "Intel";
                else if (System.Text.RegularExpressions.Regex.IsMatch(name,
                    "AMD|Radeon|FirePro|Instinct", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    vendor = "AMD";

                long vramMb = 0;
                try
                {
                    var ram = obj["AdapterRAM"];
                    if (ram is not null)
                    {
                        var bytes = Convert.ToInt64(ram);
                        // Integer division truncates to whole MB; for example, 2147483648 bytes
                        // gives 2048. A missing or unconvertible value leaves 0.
                        vramMb = bytes / (1024L * 1024L);
                    }
                }
                catch { }

                int sentinelUtil = 0;
                // The summed utilization goes only to the first adapter that WMI returns with a
                // name; every other adapter reports 0.
                if (idx == 0 && summedUtil.HasValue)
                {
                    sentinelUtil = summedUtil.Value;
                }

                var driver = obj["DriverVersion"]?.ToString();

                list.Add(new GpuStat(
                    Index: idx,
                    Name: name,
                    Vendor: vendor,
                    VramTotalMb: (int)vramMb,
                    VramUsedMb: 0,
                    UtilPct: sentinelUtil,
                    Driver: driver));
                // idx advances only for adapters that are kept, so skipped nameless entries leave
                // no gaps in the indexes.
                idx++;
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Win32_VideoController query failed");
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    private List<NpuStat> DetectNpusWindowsImpl()
    {
        var list = new List<NpuStat>();
        // Anchored tokens (no greedy `AI\b` which matches every "AI " word).
        // Case-insensitive host NPU device names.
        var hostNpuPattern = new System.Text.RegularExpressions.Regex(
            @"NPU|Neural|AI Boost|AI Accelerator|\bIPU\b|Ryzen AI|Hexagon|\bVPU\b|Movidius|Coral Edge TPU|Google Coral|Intel GNA|GNA Scoring Accelerator|Computation Accelerator",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT * FROM Win32_PnPEntity");
            foreach (var obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Only the device Name is matched, case-insensitively, and no deduplication is
                // done, so every matching PnP entry is listed.
                if (hostNpuPattern.IsMatch(name))
                {
                    var status = obj["Status"]?.ToString() ?? "Unknown";
                    list.Add(new NpuStat(name, Class: "PnP", Status: status));
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Win32_PnPEntity NPU query failed");
        }
        return list;
    }

    /// <summary>
    /// The reference point for uptime_sec. It is set once for each process, when the class's static
    /// state is initialized.
    /// </summary>
    private static readonly DateTimeOffset StartTime = DateTimeOffset.UtcNow;
}
