using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BelriNo.Services;

/// <summary>
/// Resolves a "Windows 11 24H2"-style label directly from the registry instead of the generic
/// <c>Environment.OSVersion.VersionString</c>, which is used only as a fallback. Cached for process lifetime
/// since none of these values change without an OS upgrade.
/// </summary>
internal static class OsInfo
{
    public static string GetFriendlyOs() => Cached.Value;

    private static string Compute()
    {
        try
        {
            return ReadWindowsFriendlyName();
        }
        catch
        {
            // Covers non-Windows platforms, where registry access throws, and any failure while
            // reading.
            return Environment.OSVersion.VersionString;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string ReadWindowsFriendlyName()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key is null)
        {
            return Environment.OSVersion.VersionString;
        }

        var productName = key.GetValue("ProductName") as string ?? "Windows";
        var displayVersion = key.GetValue("DisplayVersion") as string; // e.g. "24H2"
        var buildNumber = key.GetValue("CurrentBuildNumber") as string; // e.g. "26100"
        // UBR is a DWORD read back as int. When it is absent or another type it becomes 0, and the
        // build suffix leaves it out.
        var ubr = (key.GetValue("UBR") as int?) ?? 0;                   // e.g. 2319

        // Microsoft kept "Windows 10" in ProductName for Windows 11 due to backwards-compat app manifests.
        // Server stays as-is.
        if (!productName.Contains("Server", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(buildNumber, out var build)
            && build >= 22000
            && productName.Contains("Windows 10"))
        {
            productName = productName.Replace("Windows 10", "Windows 11");
        }

        // "Windows 11 Pro 24H2 (26100.2319)"
        var parts = new List<string> { productName };
        if (!string.IsNullOrEmpty(displayVersion)) parts.Add(displayVersion);
        if (!string.IsNullOrEmpty(buildNumber))
        {
            // Build 26100 with UBR 2319 gives "(26100.2319)"; with UBR 0 it gives "(26100)".
            parts.Add(ubr > 0 ? $"({buildNumber}.{ubr})" : $"({buildNumber})");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Lazy's default mode runs Compute only once, even under concurrent first calls. Compute never
    /// throws, so no exception gets cached.
    /// </summary>
    private static readonly Lazy<string> Cached = new(Compute);
}
