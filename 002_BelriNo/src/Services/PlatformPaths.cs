namespace BelriNo.Services;

/// <summary>
/// Where the agent keeps its files, and the optional Linux config file that an installer writes.
/// </summary>
public static class PlatformPaths
{
    /// <summary>Linux config file: <c>ServerUrl=...</c> and <c>ProductKey=...</c> lines, '#' starts a comment.</summary>
    public const string LinuxConfigPath = "/etc/belrino/agent.conf";

    /// <summary>
    /// Folder of identity.json, agent-health.json, last-network-snapshot.json, roles/ and the
    /// watchdog script: <c>%ProgramData%\BelriNo</c> on Windows, <c>/usr/share/BelriNo</c> on Linux
    /// (CommonApplicationData, as UpdaterService uses).
    /// </summary>
    public static string IdentityDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelriNo");

    /// <summary>ServerUrl and ProductKey from <see cref="LinuxConfigPath"/>; (null, null) off Linux or without the file.</summary>
    public static (string? ServerUrl, string? ProductKey) ReadLinuxConfig()
    {
        if (!OperatingSystem.IsLinux() || !File.Exists(LinuxConfigPath)) return (null, null);
        try
        {
            string? serverUrl = null, productKey = null;
            foreach (var raw in File.ReadAllLines(LinuxConfigPath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith('#') || eq <= 0) continue;
                var value = line[(eq + 1)..].Trim().Trim('"');
                switch (line[..eq].Trim())
                {
                    case "ServerUrl": serverUrl = value; break;
                    case "ProductKey": productKey = value; break;
                }
            }
            return (serverUrl, productKey);
        }
        catch
        {
            return (null, null);
        }
    }
}
