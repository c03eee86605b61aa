namespace BelriNo.Services;

/// <summary>
/// Pure decision logic for the external watchdog. Kept separate from the
/// watchdog itself so it's unit-testable without service control.
/// </summary>
public static class WatchdogDecision
{
    /// <summary>How old the health file can get before we treat the agent as wedged.</summary>
    public static readonly TimeSpan FileStaleAfter = TimeSpan.FromMinutes(10);

    /// <summary>How long the hub can stay non-Connected while the file is fresh
    /// before we treat that as a problem.</summary>
    public static readonly TimeSpan HubDownAfter = TimeSpan.FromMinutes(15);

    /// <summary>Cooldown between watchdog-triggered service restarts.</summary>
    public static readonly TimeSpan RestartCooldown = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Returns the reason for a restart, or <c>null</c> when the agent should be
    /// left alone. A <c>null</c> <paramref name="fileWriteUtc"/> means the health
    /// file write time could not be determined, which never triggers a restart.
    /// </summary>
    public static string? ShouldRestart(
        DateTimeOffset nowUtc, DateTimeOffset? fileWriteUtc,
        string? hubState, double? disconnectedForSeconds)
    {
        if (fileWriteUtc is null)
        {
            return null;
        }

        var age = nowUtc - fileWriteUtc.Value;
        // Staleness is checked before hub state, so a wedged loop is reported even if its last
        // snapshot said Connected. For example, a file 12.7 minutes old gives "stale for 12 min".
        // A write time in the future gives a negative age and is never stale.
        if (age >= FileStaleAfter)
        {
            return $"health file stale for {(int)age.TotalMinutes} min (agent loop wedged)";
        }

        // This needs both the state and the seconds, and matches Connected case-insensitively. Its
        // 15 minutes exceeds the in-process 5-minute rebuild, which gets about two attempts first.
        // For example, 960 s gives "16 min".
        if (hubState is not null && !hubState.Equals("Connected", StringComparison.OrdinalIgnoreCase)
            && disconnectedForSeconds is { } discSecs && discSecs >= HubDownAfter.TotalSeconds)
        {
            return $"hub {hubState} for {(int)(discSecs / 60)} min (agent alive but disconnected)";
        }

        return null;
    }
}
