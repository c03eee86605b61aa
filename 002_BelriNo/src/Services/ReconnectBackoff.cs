namespace BelriNo.Services;

/// <summary>
/// Wait before the hub supervisor's next rebuild after <c>attempt</c> failed ones: doubles from
/// 5 s up to <see cref="MaxDelay"/>, with ±20 % jitter so agents don't reconnect in step.
/// </summary>
public static class ReconnectBackoff
{
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);

    public static TimeSpan NextDelay(int attempt)
    {
        var doublings = Math.Clamp(attempt - 1, 0, 16);
        var delay = Math.Min(FirstDelay.TotalSeconds * Math.Pow(2, doublings), MaxDelay.TotalSeconds);
        var jitter = 1.0 + 0.2 * (Random.Shared.NextDouble() * 2 - 1);
        return TimeSpan.FromSeconds(Math.Min(delay * jitter, MaxDelay.TotalSeconds));
    }
}
