/*
 * Gathers a hardware inventory for one machine: CPU, memory, GPUs, volumes, BIOS, system identity
 * and OS. Collect runs seven probes one after another, and each probe catches its own exceptions,
 * so a failing WMI class or missing tool leaves only that field null. GPU data comes from WMI
 * first, and nvidia-smi output replaces it whenever that tool yields rows. The class holds no
 * state, so calls are independent and can repeat.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Versioning;
using BelriNo.Models;

namespace BelriNo.Services;

/// <summary>
/// Collects a one-shot hardware inventory snapshot. Called on boot and hourly by
/// <see cref="HardwareReporter"/>. Inventory queries are WMI-based; GPU totals
/// come from nvidia-smi if present.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HardwareCollector
{
    public HardwareSnapshot Collect()
    {
        var cpu  = CollectCpu();
        var ram  = CollectRam();
        var gpus = CollectGpus();
        var discs = CollectDisks();
        var (biosMfr, biosVer)   = CollectBios();
        var (sysMfr, sysModel, sysSerial) = CollectSystem();
        var (osCaption, osVer, osBuild)   = CollectOs();

        // CollectedAt is stamped after every probe has finished, so it marks the end of
        // collection. Empty GPU and volume arrays are turned into null here.
        return new HardwareSnapshot(
            CollectedAt: DateTimeOffset.UtcNow,
            Cpu: cpu,
            Ram: ram,
            Gpus: gpus.Length == 0 ? null : gpus,
            Disks: discs.Length == 0 ? null : discs,
            OsCaption: osCaption,
            OsVersion: osVer,
            OsBuildNumber: osBuild,
            BiosVendor: biosMfr,
            BiosVersion: biosVer,
            SystemManufacturer: sysMfr,
            SystemModel: sysModel,
            SerialNumber: sysSerial);
    }

    /// <summary>
    /// Reads only the first Win32_Processor row and returns immediately, so later processor rows
    /// (one per socket) are ignored. Returns null when the query throws or yields no rows.
    /// </summary>
    private static CpuSpec? CollectCpu()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Manufacturer, Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            foreach (ManagementBaseObject mo in s.Get())
            {
                var mfr    = mo["Manufacturer"] as string;
                var name   = (mo["Name"] as string)?.Trim();
                // Missing core and thread counts fall back to 0, whereas a missing or non-uint
                // MaxClockSpeed stays null.
                var cores  = (uint)(mo["NumberOfCores"]              ?? 0u);
                var thrds  = (uint)(mo["NumberOfLogicalProcessors"]  ?? 0u);
                int? mhz   = mo["MaxClockSpeed"] is uint mc ? (int)mc : null;
                return new CpuSpec(Vendor: mfr, Model: name, Cores: (int)cores,
                    LogicalProcessors: (int)thrds, ClockMhz: mhz);
            }
        }
        catch { /* best-effort */ }
        return null;
    }

    private static RamSpec? CollectRam()
    {
        try
        {
            long total = 0;
            int  slots = 0;
            using var s = new ManagementObjectSearcher(
                "SELECT Capacity FROM Win32_PhysicalMemory");
            foreach (ManagementBaseObject mo in s.Get())
            {
                // Capacity is uint64 in WMI. Rows whose value is not a ulong are neither summed
                // nor counted as used slots. For example, two 8 GiB modules give total 17179869184
                // and slots 2.
                if (mo["Capacity"] is ulong cap) { total += (long)cap; slots++; }
            }
            // The nested try lets a failing slot-count query leave the module totals intact. Only
            // the first array row with a uint MemoryDevices value is used.
            int? maxSlots = null;
            try
            {
                using var s2 = new ManagementObjectSearcher(
                    "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
                foreach (ManagementBaseObject mo in s2.Get())
                {
                    if (mo["MemoryDevices"] is uint n) { maxSlots = (int)n; break; }
                }
            }
            catch { }

            // A zero total means no module capacity was read, so null is returned even if the slot
            // count is known.
            if (total > 0)
                return new RamSpec(TotalBytes: total, SlotsUsed: slots, SlotsTotal: maxSlots);
        }
        catch { /* best-effort */ }
        return null;
    }

    private static GpuSpec[] CollectGpus()
    {
        var list = new List<GpuSpec>();

        // Base inventory from WMI — works for every vendor.
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, AdapterCompatibility, DriverVersion, AdapterRAM FROM Win32_VideoController");
            // idx advances only for rows that are kept, so indexes stay contiguous after
            // blank-named adapters are skipped.
            int idx = 0;
            foreach (ManagementBaseObject mo in s.Get())
            {
                var name = (mo["Name"] as string)?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                var vendor = mo["AdapterCompatibility"] as string;
                var driver = mo["DriverVersion"]        as string;
                // Non-uint AdapterRAM values yield null VRAM rather than 0.
                long? vram = mo["AdapterRAM"] is uint ar ? (long)ar : null;
                list.Add(new GpuSpec(idx++, name, vendor, vram, driver));
            }
        }
        catch { }

        // When nvidia-smi returns any rows, its list replaces the WMI one
        // (Win32_VideoController's AdapterRAM is a 32-bit field).
        try
        {
            // When nvidia-smi cannot start or fails, TryNvidiaSmi returns null and the WMI list
            // built above is returned instead.
            var smiList = TryNvidiaSmi();
            if (smiList is { Length: > 0 }) return smiList;
        }
        catch { }

        return list.ToArray();
    }

    private static GpuSpec[]? TryNvidiaSmi()
    {
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi",
                "--query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Reading stdout starts before the wait so that a full output pipe cannot block the
            // child and stall WaitForExit.
            var outTask = p.StandardOutput.ReadToEndAsync();
            // After three seconds the process is killed and null is returned, which makes the
            // caller fall back to WMI.
            if (!p.WaitForExit(3000)) { p.Kill(); return null; }
            var outp = outTask.GetAwaiter().GetResult();

            var rows = new List<GpuSpec>();
            int idx = 0;
            foreach (var raw in outp.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // TrimEntries also strips the trailing carriage return that splitting on newline
                // alone leaves on the last field.
                var parts = raw.Split(',', StringSplitOptions.TrimEntries);
                // Lines with fewer than three fields are skipped and do not consume an index.
                if (parts.Length < 3) continue;
                // memory.total is in MiB with nounits. For example, 24576 becomes 24576 × 1024 ×
                // 1024 = 25769803776 bytes. A non-numeric value gives null.
                long? vramBytes = long.TryParse(parts[1], out var v) ? v * 1024L * 1024L : null;
                rows.Add(new GpuSpec(idx++, parts[0], "NVIDIA", vramBytes, parts[2]));
            }
            return rows.ToArray();
        }
        catch { return null; }
    }

    private static VolumeInfo[] CollectDisks()
    {
        // For a system directory under C:, this gives "C:\". It stays empty if no root resolves,
        // and then no volume is flagged as the system volume.
        var sysLetter = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        var list = new List<VolumeInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // The per-drive try skips a drive whose properties throw while the other drives
                // are still listed.
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType is DriveType.CDRom or DriveType.NoRootDirectory) continue;
                    var type = d.DriveType switch
                    {
                        DriveType.Fixed     => "fixed",
                        DriveType.Network   => "network",
                        DriveType.Removable => "removable",
                        DriveType.Ram       => "ram",
                        _                   => "other",
                    };
                    // "C:\" becomes "C:".
                    var letter = d.Name.TrimEnd('\\', '/');
                    var isSys  = !string.IsNullOrEmpty(sysLetter)
                              && d.Name.StartsWith(sysLetter, StringComparison.OrdinalIgnoreCase);
                    list.Add(new VolumeInfo(
                        Letter: letter,
                        Label:  string.IsNullOrWhiteSpace(d.VolumeLabel) ? null : d.VolumeLabel,
                        FileSystem: string.IsNullOrWhiteSpace(d.DriveFormat) ? null : d.DriveFormat,
                        TotalBytes: d.TotalSize,
                        FreeBytes:  d.AvailableFreeSpace,
                        Kind: type,
                        IsSystem: isSys));
                }
                catch { }
            }
        }
        catch { }
        // The system volume comes first because descending on a bool puts true before false, and
        // the rest are sorted by letter. For example, D:, C: (system), E: becomes C:, D:, E:.
        return list.OrderByDescending(v => v.IsSystem).ThenBy(v => v.Letter).ToArray();
    }

    /// <summary>
    /// Returns the first Win32_BIOS row, or (null, null) if the query throws or yields nothing.
    /// </summary>
    private static (string? Vendor, string? Version) CollectBios()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS");
            foreach (ManagementBaseObject mo in s.Get())
                return (mo["Manufacturer"] as string, mo["SMBIOSBIOSVersion"] as string);
        }
        catch { }
        return (null, null);
    }

    /// <summary>
    /// Manufacturer/model and serial come from two queries, each in its own try, so one failing
    /// keeps the other's values. Each loop keeps the last row's values.
    /// </summary>
    private static (string? Manufacturer, string? Model, string? Serial) CollectSystem()
    {
        string? mfr = null, model = null, serial = null;
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (ManagementBaseObject mo in s.Get())
            {
                mfr   = mo["Manufacturer"] as string;
                model = mo["Model"]        as string;
            }
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT SerialNumber FROM Win32_ComputerSystemProduct");
            foreach (ManagementBaseObject mo in s.Get())
            {
                serial = mo["SerialNumber"] as string;
            }
        }
        catch { }
        return (mfr, model, serial);
    }

    private static (string? Caption, string? Version, int? Build) CollectOs()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
            foreach (ManagementBaseObject mo in s.Get())
            {
                // BuildNumber is a string in WMI. A missing or non-numeric value gives null.
                int? build = int.TryParse(mo["BuildNumber"] as string, out var b) ? b : null;
                return (
                    mo["Caption"] as string,
                    mo["Version"] as string,
                    build);
            }
        }
        catch { }
        return (null, null, null);
    }
}
