namespace BelriNo.Services;

/// <summary>Per-GPU row of a sentinel snapshot.</summary>
public sealed record GpuStat(
    int Index,
    string Name,
    string Vendor,
    int VramTotalMb,
    int VramUsedMb,
    int UtilPct,
    string? Driver = null);

/// <summary>Per-NPU row of a sentinel snapshot.</summary>
public sealed record NpuStat(
    string Name,
    string Class,
    string Status);

/// <summary>Accelerator status snapshot for one node.</summary>
public sealed record SentinelSnapshot(
    string Node,
    DateTimeOffset Ts,
    int UptimeSec,
    List<GpuStat> Gpus,
    List<NpuStat> Npus)
{
    /// <summary>Snapshot for the local machine with no GPUs or NPUs.</summary>
    public static SentinelSnapshot Empty { get; } = new(
        Node: Environment.MachineName,
        Ts: DateTimeOffset.MinValue,
        UptimeSec: 0,
        Gpus: new List<GpuStat>(),
        Npus: new List<NpuStat>());
}
