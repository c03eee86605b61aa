namespace BelriNo.Models;

/// <summary>
/// Local equivalent of GalvitecContracts.SentinelDevice.SentinelSnapshot.
/// Keeping a local copy keeps the Windows Service independent of the
/// Linux server contracts assembly (different runtime, different identity).
/// Field names match — the server deserialises from
/// the same wire schema either way.
/// </summary>
public sealed record LocalGpuStat(
    int    Index,
    string Name,
    string Vendor,
    int    VramTotalMb,
    int    VramUsedMb,
    int    UtilPct,
    string Driver);

public sealed record LocalNpuStat(
    string Name,
    string Class,
    string Status);

public sealed record LocalSentinelSnapshot(
    string                      Node,
    DateTimeOffset              Ts,
    int                         UptimeSec,
    LocalGpuStat[]              Gpus,
    LocalNpuStat[]              Npus);
