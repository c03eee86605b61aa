/*
 * Immutable records describing device state: a per-role health result, a periodic heartbeat with
 * resource, network and service readings, and a local snapshot adding identity and connection
 * details. Record equality compares the array and dictionary members by reference, not by content.
 */
namespace BelriNo.Models;

public sealed record RoleHealth(
    string Role,
    bool Healthy,
    string Detail,
    Dictionary<string, string> Metrics,
    DateTimeOffset CheckedAt);

/// <summary>
/// The last four parameters default to null, so callers may omit volume, detailed service, access
/// and role data.
/// </summary>
public sealed record Heartbeat(
    string DeviceId,
    DateTimeOffset Ts,
    double CpuPct,
    double MemPct,
    long DiskFreeBytes,
    long DiskTotalBytes,
    bool PendingReboot,
    int SignalrRttMs,
    string[] LoggedOnUsers,
    Dictionary<string, string> Services,
    IpAddressInfo[] IpAddresses,
    VolumeInfo[]? Volumes = null,
    ServiceInfo[]? ServicesDetailed = null,
    AccessCapabilities? Access = null,
    RoleHealth[]? Roles = null);

/// <summary>
/// Unlike Heartbeat, Volumes and ServicesDetailed are required here and have no null default.
/// </summary>
public sealed record LocalSnapshot(
    string DeviceId,
    string Hostname,
    string AgentVersion,
    string OsFriendly,
    bool Connected,
    string PortalUrl,
    string ChatUrl,
    DateTimeOffset Ts,
    double CpuPct,
    double MemPct,
    bool PendingReboot,
    string[] LoggedOnUsers,
    IpAddressInfo[] IpAddresses,
    VolumeInfo[] Volumes,
    ServiceInfo[] ServicesDetailed);
