using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

/// <summary>
/// Snapshot written by <see cref="AgentWorker"/> on every health tick so the
/// external watchdog can tell whether the agent is alive-but-stuck. This file
/// gives the watchdog an independent liveness signal.
/// </summary>
public sealed record AgentHealthSnapshot(
    DateTimeOffset UpdatedUtc,
    int Pid,
    string Version,
    string HubState,
    DateTimeOffset? LastConnectedUtc,
    double DisconnectedForSeconds
);

public static class AgentHealthFile
{
    public const string FileName = "agent-health.json";

    public static string HealthPath =>
        Path.Combine(PlatformPaths.IdentityDirectory, FileName);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };

    public static void Write(AgentHealthSnapshot snapshot, string? path = null)
    {
        try
        {
            // A null path falls back to HealthPath, so callers normally pass nothing.
            path ??= HealthPath;
            var dir = Path.GetDirectoryName(path)!;
            // CreateDirectory does nothing when the directory exists, and it lets the first write
            // succeed before anything else has created the identity directory.
            Directory.CreateDirectory(dir);
            // Each call rewrites the whole file, so every tick refreshes its contents and its
            // write time.
            File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOpts));
        }
        catch
        {
            // Best-effort. Never block the main loop on a health-file write.
        }
    }

    public static AgentHealthSnapshot? TryRead(string? path = null)
    {
        try
        {
            path ??= HealthPath;
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path);
            // Missing, unreadable or malformed files all end up as null, so callers cannot tell
            // these cases apart.
            return JsonSerializer.Deserialize<AgentHealthSnapshot>(raw);
        }
        catch
        {
            return null;
        }
    }
}
