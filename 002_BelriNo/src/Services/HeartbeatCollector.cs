using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using BelriNo.Models;
using Microsoft.Win32;

namespace BelriNo.Services;

public sealed class HeartbeatCollector
{
    private PerformanceCounter? _cpu;

    /// <summary>
    /// Snapshot of operator-relevant local-admin facts. The field is
    /// observational. A failed probe returns false (and logs nothing), so
    /// this call is safe on every platform.
    /// </summary>
    public static AccessCapabilities CollectAccess() =>
        new(ProbeLocalAdmin(), ProbeSshListener(), ProbePsRemoting(), DateTimeOffset.UtcNow);

    private static bool ProbeLocalAdmin()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return ProbeWindowsAdmin();
            // POSIX: "local root" is uid 0 OR sudo -n works without
            // prompting. Either gives the agent the same surface area to
            // act as root that the Windows admin-token check gives.
            if (Environment.GetEnvironmentVariable("USER") == "root") return true;
            return OperatingSystem.IsLinux() && (PosixIsRoot() || ProbeSudoCapable());
        }
        catch { return false; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool ProbeWindowsAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static bool PosixIsRoot()
    {
        // We'd like a Unix-uid check (euid == 0) but .NET doesn't expose
        // geteuid without P/Invoke. `Environment.UserName == "root"` is
        // identical for the sshd/agent path and avoids pulling in a P/Invoke
        // surface just for this one flag.
        try { return Environment.UserName == "root"; } catch { return false; }
    }

    /// <summary>
    /// `sudo -n true` — non-interactive sudo probe. Returns true when sudo
    /// is configured for this user without requiring a password (NOPASSWD)
    /// or with a still-cached token. False when sudo would prompt for a
    /// password.
    /// </summary>
    private static bool ProbeSudoCapable()
    {
        try
        {
            var psi = new ProcessStartInfo("sudo", "-n true")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // 3 s is a generous ceiling — sudo -n either succeeds or fails
            // immediately; we never want to block the heartbeat tick.
            if (!p.WaitForExit(3_000)) { try { p.Kill(entireProcessTree: true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static bool ProbeSshListener()         => IsTcpPortListening(22);
    private static bool ProbePsRemoting()
    {
        // Windows: PowerShell Remoting listens on 5985 (HTTP) / 5986 (HTTPS).
        // Linux: PowerShell over SSH-Subsystem — the same 22 as sshd.
        if (OperatingSystem.IsWindows()) return IsTcpPortListening(5985) || IsTcpPortListening(5986);
        return ProbeSshListener();
    }
    private static bool IsTcpPortListening(int port)
    {
        try
        {
            foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (ep.Port == port) return true;
            return false;
        }
        catch { return false; }
    }

    public Heartbeat Collect(string deviceId) =>
        OperatingSystem.IsWindows() ? CollectWindows(deviceId) : CollectLinux(deviceId);

    /// <summary>
    /// Non-loopback IPv4 (+ IPv6 global) addresses with their NIC label,
    /// MAC and kind, ordered default-route NICs first.
    /// </summary>
    internal static IpAddressInfo[] GetIpAddresses()
    {
        try
        {
            var rows = new List<(IpAddressInfo A, bool Default)>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // Virtual / filter-driver NICs are kept as well; loopback is
                // the only interface type skipped.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                string? v4 = null, v6 = null;
                foreach (var u in props.UnicastAddresses)
                {
                    var ip = u.Address;
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // Keep the first qualifying IPv4, but skip
                        // link-local (169.254.x) — on Linux the NIC
                        // enumeration order is indeterminate (unlike
                        // Windows, which returned a usable address
                        // first), so a dead 169.254 autoconf address
                        // can arrive first and block the real one.
                        var s = ip.ToString();
                        if (!s.StartsWith("169.254.", StringComparison.Ordinal))
                            v4 ??= s;
                    }
                    // Link-local / site-local v6 is routing noise for an
                    // operator view; keep only globally-routable v6.
                    else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                             && v6 is null && !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal)
                        v6 = ip.ToString();
                }
                if (v4 is null && v6 is null) continue;

                var mac = nic.GetPhysicalAddress()?.GetAddressBytes();
                string? macStr = mac is { Length: > 0 }
                    ? string.Join(':', mac.Select(b => b.ToString("X2")))
                    : null;
                var kind = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet
                        or NetworkInterfaceType.FastEthernetT
                        or NetworkInterfaceType.FastEthernetFx
                        or NetworkInterfaceType.GigabitEthernet => "ethernet",
                    NetworkInterfaceType.Wireless80211 => "wireless",
                    NetworkInterfaceType.Tunnel => "tunnel",
                    NetworkInterfaceType.Loopback => "loopback",
                    _ => "other"
                };
                bool isDefault = props.GatewayAddresses.Any(g =>
                    g.Address is not null && !g.Address.Equals(IPAddress.Any));
                rows.Add((new IpAddressInfo(nic.Name, v4, v6, macStr, kind), isDefault));
            }
            return rows
                .OrderByDescending(r => r.Default)
                .ThenBy(r => r.A.Interface, StringComparer.OrdinalIgnoreCase)
                .Select(r => r.A)
                .ToArray();
        }
        catch
        {
            return Array.Empty<IpAddressInfo>();
        }
    }
    /// <summary>
    /// POSIX peer of <see cref="CollectWindows"/>. Volumes come from the
    /// cross-platform DriveInfo API; Linux services are queried via
    /// `systemctl is-active` rather than the Win32 ServiceController API,
    /// which lives on Windows only.
    /// </summary>
    private Heartbeat CollectLinux(string deviceId)
    {
        var volumes = CollectVolumesCrossPlatform();
        var services = CollectLinuxServices();
        var svcMap = services.ToDictionary(s => s.Name, s => s.Status, StringComparer.OrdinalIgnoreCase);
        // Merge the agent-private pipeline telemetry into the services map
        // as a synthetic "__pipeline__" entry (a JSON string value). Absent
        // telemetry means no key.
        var pipelineJson = CollectPipelineTelemetryJson();
        if (!string.IsNullOrEmpty(pipelineJson)) svcMap["__pipeline__"] = pipelineJson;
        var fixedVols = volumes.Where(v => v.Kind == "fixed").ToList();
        long freeBytes  = fixedVols.Sum(v => v.FreeBytes);
        long totalBytes = fixedVols.Sum(v => v.TotalBytes);
        // Headless servers with no interactive session report an empty
        // logged-on user list by design.
        return new Heartbeat(
            DeviceId: deviceId,
            Ts: DateTimeOffset.UtcNow,
            CpuPct: ReadLinuxCpuPercent(),
            MemPct: ReadLinuxMemPercent(),
            DiskFreeBytes: freeBytes,
            DiskTotalBytes: totalBytes,
            // Debian signals reboot-required via /run/reboot-required (tmpfs).
            // Ubuntu / RHEL family use /var/run/reboot-required.
            PendingReboot: File.Exists("/run/reboot-required") || File.Exists("/var/run/reboot-required"),
            SignalrRttMs: 0,
            LoggedOnUsers: CollectLinuxLoggedOnUsers(),
            Services: svcMap,
            IpAddresses: GetIpAddresses(),
            Volumes: volumes.Length == 0 ? null : volumes,
            ServicesDetailed: services.Length == 0 ? null : services,
            Access: CollectAccess(),
            Roles: null);  // role health is a Windows concept
    }

    private static double ReadLinuxCpuPercent()
    {
        // Two /proc/stat samples 250 ms apart: 1 - delta-of-idle / delta-of-total.
        try
        {
            var a = ReadProcStatCpu();
            Thread.Sleep(250);
            var b = ReadProcStatCpu();
            var dbusy = b.busy - a.busy;
            var dtotal = b.total - a.total;
            if (dtotal <= 0) return 0;
            return Math.Round(100.0 * (1.0 - dbusy / dtotal), 1);
        }
        catch { return 0; }
    }

    private static (double busy, double total) ReadProcStatCpu()
    {
        var line = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu "));
        if (line is null) return (0, 0);
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 5) return (0, 0);
        // user nice system idle iowait irq softirq steal — fields 1..8
        var user = double.Parse(f[1]);
        var nice = double.Parse(f[2]);
        var sys  = double.Parse(f[3]);
        var idle = double.Parse(f[4]);
        var iowait = f.Length > 5 ? double.Parse(f[5]) : 0;
        var irq    = f.Length > 6 ? double.Parse(f[6]) : 0;
        var soft   = f.Length > 7 ? double.Parse(f[7]) : 0;
        var steal  = f.Length > 8 ? double.Parse(f[8]) : 0;
        var total = user + nice + sys + idle + iowait + irq + soft + steal;
        return (idle + iowait, total);
    }

    private static double ReadLinuxMemPercent()
    {
        try
        {
            long total = 0, avail = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))      total = ParseMemKb(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) avail = ParseMemKb(line);
            }
            if (total <= 0) return 0;
            return Math.Round(100.0 * (total - avail) / total, 1);
        }
        catch { return 0; }
    }

    private static long ParseMemKb(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && long.TryParse(parts[1], out var kb) ? kb : 0;
    }

    private static readonly string[] LinuxServiceNames =
    {
        "belrino", "cloudflared", "ollama", "nginx", "docker", "ssh",
    };

    private static VolumeInfo[] CollectVolumesCrossPlatform()
    {
        var systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "/";
        var list = new List<VolumeInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType == DriveType.CDRom) continue;
                    var kind = d.DriveType switch
                    {
                        DriveType.Fixed     => "fixed",
                        DriveType.Network   => "network",
                        DriveType.Removable => "removable",
                        DriveType.Ram       => "ram",
                        _                   => "other",
                    };
                    var letter = d.Name.TrimEnd('\\', '/');
                    if (string.IsNullOrEmpty(letter)) letter = d.Name;
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? null : d.VolumeLabel;
                    var fs    = string.IsNullOrWhiteSpace(d.DriveFormat) ? null : d.DriveFormat;
                    var isSys = !string.IsNullOrEmpty(systemDriveRoot)
                        && string.Equals(d.Name, systemDriveRoot, StringComparison.OrdinalIgnoreCase);
                    list.Add(new VolumeInfo(letter, label, fs, d.TotalSize, d.AvailableFreeSpace, kind, isSys));
                }
                catch { /* individual drive failure shouldn't drop the whole list */ }
            }
        }
        catch { /* GetDrives() failure: return whatever we have */ }
        return list
            .OrderByDescending(v => v.IsSystem)
            .ThenBy(v => v.Letter)
            .ToArray();
    }

    private static ServiceInfo[] CollectLinuxServices()
    {
        var outList = new List<ServiceInfo>();
        foreach (var unit in LinuxServiceNames)
        {
            var info = QuerySystemdUnit(unit);
            if (info is not null) outList.Add(info);
        }
        return outList.ToArray();
    }

    private static ServiceInfo? QuerySystemdUnit(string unit)
    {
        try
        {
            var unitName = unit.EndsWith(".service", StringComparison.Ordinal) ? unit : unit + ".service";
            var psi = new ProcessStartInfo("systemctl", "is-active " + unitName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            p.WaitForExit(5_000);
            var state = p.StandardOutput.ReadToEnd().Trim();
            bool isRunning = state.Equals("active", StringComparison.OrdinalIgnoreCase);
            bool isImportant = LinuxServiceNames.Contains(unit, StringComparer.OrdinalIgnoreCase);
            return new ServiceInfo(
                Name: unit,
                DisplayName: unit,
                Status: isRunning ? "Running" : state,
                StartType: "systemd",
                IsCritical: isImportant);
        }
        catch { return null; }
    }

    /// <summary>
    /// Local pipeline state file plus the models currently loaded by the
    /// local ollama endpoints (/api/ps), carried as one heartbeat service
    /// entry. Best-effort on every failure; returns null when there is
    /// nothing to report.
    /// </summary>
    private static string? CollectPipelineTelemetryJson()
    {
        try
        {
            var statePath = Environment.GetEnvironmentVariable("GCC_PIPELINE_STATE_PATH") ?? "/var/lib/gcc/pipeline-state.json";
            // State older than 2 h is treated as stale: a live pipeline
            // rewrites the file far more often than that.
            var stateFile = new FileInfo(statePath);
            if (!stateFile.Exists) return null;
            if (DateTime.UtcNow - stateFile.LastWriteTimeUtc > TimeSpan.FromHours(2)) return null;
            var json = File.ReadAllText(statePath);
            var st = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json);
            if (st is null) return null;
            // Live endpoint contents (`name` leaf per entry) — informational
            // context only.
            var loaded = new List<string>();
            foreach (var port in new[] { "11435", "11436", "11437" })
            {
                try
                {
                    // Localhost-only pipeline endpoints; a port that isn't
                    // served simply yields nothing.
                    var psi = new ProcessStartInfo("curl", "-sf --max-time 3 http://127.0.0.1:" + port + "/api/ps")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute        = false,
                    };
                    using var p = Process.Start(psi);
                    if (p is null) continue;
                    p.WaitForExit(4_000);
                    var body = p.StandardOutput.ReadToEnd();
                    if (!body.Contains("\"models\"")) continue;
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    if (!doc.RootElement.TryGetProperty("models", out var models)) continue;
                    foreach (var m in models.EnumerateArray())
                        if (m.TryGetProperty("name", out var nm))
                        {
                            var id = nm.GetString() ?? "?";
                            // Dedup by name (case-insens): the same model
                            // served from two ports is listed once.
                            if (!loaded.Contains(id, StringComparer.OrdinalIgnoreCase))
                                loaded.Add(id);
                        }
                }
                catch { /* one port fails quiet */ }
            }
            var snap = new Dictionary<string, object?>
            {
                ["stateAt"]      = stateFile.LastWriteTimeUtc,
                ["jobId"]        = st.TryGetValue("jobId",  out var jb) ? jb.ToString() : null,
                ["method"]       = st.TryGetValue("method", out var mt) ? mt.ToString() : null,
                ["phase"]        = st.TryGetValue("phase",  out var ph) ? ph.ToString() : null,
                ["action"]       = st.TryGetValue("action", out var ac) ? ac.ToString() : null,
                ["model"]        = st.TryGetValue("model",  out var md) ? md.ToString() : null,
                ["detail"]       = st.TryGetValue("detail", out var dt) ? dt.ToString() : null,
                ["atIso"]        = st.TryGetValue("atIso",  out var at) ? at.ToString() : null,
                ["ollamaLoaded"] = loaded,
            };
            return System.Text.Json.JsonSerializer.Serialize(snap);
        }
        catch { return null; }
    }

    private static string[] CollectLinuxLoggedOnUsers()
    {
        // `who` gives this on Linux. Headless servers with no local logins
        // emit empty.
        try
        {
            var psi = new ProcessStartInfo("who") { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            if (p is null) return Array.Empty<string>();
            p.WaitForExit(3_000);
            var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0) names.Add(fields[0]);
            }
            return names.OrderBy(x => x).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static string RolesDirectory
        => Path.Combine(PlatformPaths.IdentityDirectory, "roles");

    /// <summary>
    /// Run every per-role heartbeat fragment the device's role installers
    /// deployed and return the aggregated health. Failures degrade
    /// gracefully to an unhealthy entry rather than dropping the whole
    /// heartbeat — a broken role should look red in the dashboard, not
    /// silently disappear. Returns null when no fragments are present
    /// (clean heartbeat for non-role devices).
    /// </summary>
    public static RoleHealth[]? CollectRoles()
    {
        // Roles are a Windows concept, so this stays Windows-scoped.
        if (!OperatingSystem.IsWindows()) return null;
        string dir;
        try
        {
            dir = RolesDirectory;
            if (!Directory.Exists(dir)) return null;
        }
        catch { return null; }

        string[] fragments;
        try
        {
            fragments = Directory.GetFiles(dir, "*.heartbeat.ps1");
        }
        catch { return null; }
        if (fragments.Length == 0) return null;

        var list = new List<RoleHealth>(fragments.Length);
        foreach (var path in fragments)
        {
            var fileName = Path.GetFileName(path);
            // Strip the ".heartbeat.ps1" suffix: "RDS.heartbeat.ps1" → "RDS".
            var role = fileName;
            int firstDot = role.IndexOf('.');
            if (firstDot > 0) role = role[..firstDot];
            role = role.ToUpperInvariant();

            var rh = RunFragment(role, path);
            if (rh is not null) list.Add(rh);
        }
        return list.Count == 0 ? null : list.ToArray();
    }

    private static RoleHealth? RunFragment(string role, string path)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + path + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return Unhealthy(role, "could not start fragment");
            // Both pipes drain while we wait, so a chatty or hung fragment can't block past the timeout.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(20_000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return Unhealthy(role, "fragment timed out");
            }
            var stdout = stdoutTask.GetAwaiter().GetResult();
            return ParseFragment(role, stdout) ?? Unhealthy(role, "fragment produced no JSON health object");
        }
        catch (Exception ex)
        {
            return Unhealthy(role, ex.Message);
        }
    }

    /// <summary>
    /// Parse a tiny JSON envelope out of the fragment stdout — the whole
    /// trimmed output must be one JSON object. Shape:
    ///   { "healthy": true, "detail": "...", "metrics": { "k": "v" } }
    /// detail and metrics are optional; a missing or non-true "healthy"
    /// reads as unhealthy. Returns null when the payload isn't valid
    /// envelope JSON.
    /// </summary>
    internal static RoleHealth? ParseFragment(string role, string stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(stdout.Trim());
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

            bool healthy = root.TryGetProperty("healthy", out var h) &&
                           (h.ValueKind == System.Text.Json.JsonValueKind.True ||
                            (h.ValueKind == System.Text.Json.JsonValueKind.String &&
                              bool.TryParse(h.GetString(), out var hb) && hb));

            string? detail = root.TryGetProperty("detail", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String
                             ? d.GetString() : null;

            Dictionary<string, string>? metrics = null;
            if (root.TryGetProperty("metrics", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in m.EnumerateObject())
                    metrics[kv.Name] = kv.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? (kv.Value.GetString() ?? "")
                        : kv.Value.ToString();
            }

            return new RoleHealth(role, healthy, detail, metrics, DateTimeOffset.UtcNow);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static RoleHealth Unhealthy(string role, string detail) =>
        new(role, false, detail, null, DateTimeOffset.UtcNow);

    public HeartbeatCollector()
    {
        try
        {
            _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first sample always reads 0; prime the counter so the
            // next read is meaningful.
            _cpu.NextValue();
        }
        catch { }
    }

    private Heartbeat CollectWindows(string deviceId)
    {
        var volumes = CollectVolumes();
        var criticalSvcs = CollectCriticalServices();
        var svcMap = criticalSvcs.ToDictionary(s => s.Name, s => s.Status, StringComparer.OrdinalIgnoreCase);

        // Aggregate across FIXED (physical/local) drives only. Network/removable/ram/cd
        // are intentionally excluded — a failing network mapping or a full USB key should
        // not paint the whole node amber/red, which is why we filter at the volume-kind
        // level rather than relying on string patterns.
        var fixedVols = volumes.Where(v => v.Kind == "fixed").ToList();
        long freeBytes  = fixedVols.Sum(v => v.FreeBytes);
        long totalBytes = fixedVols.Sum(v => v.TotalBytes);

        return new Heartbeat(
            DeviceId: deviceId,
            Ts: DateTimeOffset.UtcNow,
            CpuPct: SafeCpu(),
            MemPct: SafeMemPct(),
            DiskFreeBytes: freeBytes,
            DiskTotalBytes: totalBytes,
            PendingReboot: IsPendingReboot(),
            SignalrRttMs: 0,
            LoggedOnUsers: GetLoggedOnUsers(),
            Services: svcMap,
            IpAddresses: GetIpAddresses(),
            Volumes: volumes.Length == 0 ? null : volumes,
            // Expanded service cards (storage/services tile cards)
            ServicesDetailed: criticalSvcs.Length == 0 ? null : criticalSvcs,
            Access: CollectAccess(),
            Roles: CollectRoles());
    }

    private double SafeCpu()
    {
        try { return _cpu?.NextValue() ?? 0; } catch { return 0; }
    }

    private static double SafeMemPct()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in searcher.Get())
            {
                var total = (ulong)mo["TotalVisibleMemorySize"];
                var free = (ulong)mo["FreePhysicalMemory"];
                if (total > 0) return Math.Round(100.0 * (total - free) / total, 1);
            }
        }
        catch { }
        return 0;
    }

    private static VolumeInfo[] CollectVolumes()
    {
        var systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        var list = new List<VolumeInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType == DriveType.CDRom) continue;
                    // DriveInfo.IsReady can return true for a drive letter that is
                    // a deleted SUBST/NET USE junction. GetDiskFreeSpaceEx against
                    // those dead junctions throws — we already wrap in try/catch
                    // below, but the better fix is never to enumerate
                    // DriveType.NoRootDirectory, which is what Windows labels
                    // those dead mappings.
                    if (d.DriveType == DriveType.NoRootDirectory) continue;
                    var kind = d.DriveType switch
                    {
                        DriveType.Fixed    => "fixed",
                        DriveType.Network  => "network",
                        DriveType.Removable=> "removable",
                        DriveType.Ram      => "ram",
                        _                  => "other",
                    };
                    var letter = d.Name.TrimEnd('\\', '/');
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? null : d.VolumeLabel;
                    var fs    = string.IsNullOrWhiteSpace(d.DriveFormat) ? null : d.DriveFormat;
                    var isSys = !string.IsNullOrEmpty(systemDriveRoot)
                        && d.Name.StartsWith(systemDriveRoot, StringComparison.OrdinalIgnoreCase);
                    list.Add(new VolumeInfo(letter, label, fs, d.TotalSize, d.AvailableFreeSpace, kind, isSys));
                }
                catch { /* individual drive failure shouldn't drop the whole list */ }
            }
        }
        catch { /* GetDrives() failure: return whatever we have */ }
        // System drive first, then alphabetical.
        return list
            .OrderByDescending(v => v.IsSystem)
            .ThenBy(v => v.Letter, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsPendingReboot()
    {
        // Classic registry keys — Component Based Servicing and Windows Update.
        try
        {
            using (var k1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) { if (k1 != null) return true; }
            using (var k2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) { if (k2 != null) return true; }
        }
        catch { }
        return false;
    }

    private static string[] GetLoggedOnUsers()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            return searcher.Get().Cast<ManagementObject>()
                .Select(o => (o["UserName"] as string) ?? "")
                .Where(u => !string.IsNullOrEmpty(u))
                .ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private static ServiceInfo[] CollectCriticalServices()
    {
        // Watch a wider set of well-known AD / DC / SQL / Hyper-V / IIS services.
        // Startup type comes from WMI Win32_Service (ServiceController doesn't surface it).
        // Always reported; a missing one shows up as NotInstalled.
        var alwaysProbe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "W32Time", "DNS", "DFSR", "Netlogon", "WinRM", "WAS", "W3SVC", "MSSQLSERVER", "BITS", "BelriNo",
        };
        // Reported only when installed on this machine.
        var probeIfInstalled = new[]
        {
            "IISADMIN", "WAS", "W3SVC", "NetTcpPortSharing", "DFSR", "Dfs", "DFSn", "ADWS", "DNS", "Kdc",
            "Netlogon", "NTDS", "NlaSvc", "Spooler", "MSSQLSERVER", "SQLBrowser", "vmms", "vmcompute",
            "BelriNo", "BelriNoTray", "Ollama", "cloudflared",
        };
        // Any installed service whose name matches is reported too.
        var patternCriticalSvcNames = new[]
        {
            new Regex(@"^SQLAgent\$.+$", RegexOptions.IgnoreCase),
            new Regex(@"^MSSQL\$.+$", RegexOptions.IgnoreCase),
            new Regex("^HyperV.+$", RegexOptions.IgnoreCase),
            new Regex("^GCC-.+$", RegexOptions.IgnoreCase),
        };
        var criticalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MSSQLSERVER",  // SQL default instance
            "Netlogon",
            "NTDS",
            "Kdc",
            "ADWS",
            "DNS",
            "DFSR",
            "Dfs",
            "DFSn",
            "W3SVC",   // IIS
            "WAS",
            "vmms",    // Hyper-V
            "vmcompute",
            "IISADMIN",
            "BelriNo", // we always want to know our own state
        };

        bool IsCritical(string name) =>
            criticalNames.Contains(name)
            || name.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase)             // SQL named instances
            || name.StartsWith("SQLAgent$", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("HyperV", StringComparison.OrdinalIgnoreCase);          // Hyper-V Virtual Machine Management, Integration Services, Guest Service Interface

        // Startup type via WMI.
        // StartMode can be: Boot, System, Auto, Manual, Disabled.
        // DelayedAutoStart=True reclassifies the effective family to AutomaticDelayedStart.
        var startModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var delayedAuto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var w = new ManagementObjectSearcher("SELECT Name, StartMode, DelayedAutoStart FROM Win32_Service");
            foreach (ManagementObject mo in w.Get())
            {
                var name = mo["Name"] as string ?? "";
                if (string.IsNullOrEmpty(name)) continue;
                startModes[name] = mo["StartMode"] as string ?? "Unknown";
                if (mo["DelayedAutoStart"] is bool d && d) delayedAuto.Add(name);
            }
        }
        catch { /* Not fatal; fall through to Unknown. */ }

        ServiceController[] all;
        try { all = ServiceController.GetServices(); }
        catch { all = Array.Empty<ServiceController>(); }

        var bySvcName = all
            .GroupBy(sc => sc.ServiceName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var toProbe = new HashSet<string>(alwaysProbe, StringComparer.OrdinalIgnoreCase);
        foreach (var n in probeIfInstalled)
            if (bySvcName.ContainsKey(n)) toProbe.Add(n);

        foreach (var name in bySvcName.Keys)
            foreach (var rx in patternCriticalSvcNames)
                if (rx.IsMatch(name)) { toProbe.Add(name); break; }

        var outList = new List<ServiceInfo>(toProbe.Count);
        foreach (var svcName in toProbe)
        {
            try
            {
                if (bySvcName.TryGetValue(svcName, out var sc))
                {
                    var rawMode = startModes.TryGetValue(svcName, out var sm) ? sm : "Unknown";
                    outList.Add(new ServiceInfo(
                        Name: svcName,
                        DisplayName: string.IsNullOrEmpty(sc.DisplayName) ? svcName : sc.DisplayName,
                        Status: sc.Status.ToString(),
                        StartType: NormalizeStartMode(rawMode, delayedAuto.Contains(svcName)),
                        IsCritical: IsCritical(svcName)));
                    try { sc.Close(); } catch { }
                }
                else if (alwaysProbe.Contains(svcName))
                {
                    outList.Add(new ServiceInfo(svcName, svcName, "NotInstalled", "Unknown", IsCritical(svcName)));
                }
            }
            catch
            {
                outList.Add(new ServiceInfo(svcName, svcName, "Unknown", "Unknown", IsCritical(svcName)));
            }
        }

        return outList
            .OrderByDescending(r => r.IsCritical)
            .ThenBy(r => r.Name)
            .Take(40)
            .ToArray();
    }

    // StartMode: Boot, System, Auto, Manual, Disabled.
    // "Auto" with DelayedAutoStart=True reclassifies as AutomaticDelayedStart so the
    // dashboard can visually distinguish.
    private static string NormalizeStartMode(string raw, bool delayedAuto) => raw switch
    {
        "Boot"      => "Boot",
        "System"    => "System",
        "Auto"      => delayedAuto ? "AutomaticDelayedStart" : "Automatic",
        "Manual"    => "Manual",
        "Disabled"  => "Disabled",
        ""          => "Unknown",
        null        => "Unknown",
        _           => raw,
    };
}
