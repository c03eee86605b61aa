using System.Reflection;
using BelriNo.Models;

namespace BelriNo.Services;

/// <summary>
/// The agent's current <see cref="LocalSnapshot"/> (identity, last heartbeat, hub state), which
/// <see cref="LocalIpcServer"/> serves to the tray. Safe across threads.
/// </summary>
public sealed class LocalSnapshotCache
{
    private readonly object _lock = new();
    private LocalSnapshot _current = new(
        DeviceId: "",
        Hostname: Environment.MachineName,
        AgentVersion: Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0",
        OsFriendly: OsInfo.GetFriendlyOs(),
        Connected: false,
        PortalUrl: "",
        ChatUrl: "",
        Ts: DateTimeOffset.UtcNow,
        CpuPct: 0,
        MemPct: 0,
        PendingReboot: false,
        LoggedOnUsers: [],
        IpAddresses: [],
        Volumes: [],
        ServicesDetailed: []);

    public LocalSnapshot Current
    {
        get { lock (_lock) return _current; }
    }

    public void SetIdentity(string deviceId, string serverUrl) =>
        Update(s => s with { DeviceId = deviceId, PortalUrl = serverUrl });

    public void SetHeartbeat(Heartbeat hb, string serverUrl) =>
        Update(s => s with
        {
            DeviceId = hb.DeviceId,
            PortalUrl = serverUrl,
            Ts = hb.Ts,
            CpuPct = hb.CpuPct,
            MemPct = hb.MemPct,
            PendingReboot = hb.PendingReboot,
            LoggedOnUsers = hb.LoggedOnUsers,
            IpAddresses = hb.IpAddresses,
            Volumes = hb.Volumes ?? [],
            ServicesDetailed = hb.ServicesDetailed ?? [],
        });

    public void SetConnected(bool connected) => Update(s => s with { Connected = connected });

    private void Update(Func<LocalSnapshot, LocalSnapshot> change)
    {
        lock (_lock) _current = change(_current);
    }
}
