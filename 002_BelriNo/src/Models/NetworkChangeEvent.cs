namespace BelriNo.Models;

/// <summary>
/// SignalR event payload pushed by the Linux <c>CrossDeviceSignalRHub</c>
/// when it observes a heartbeat from a device whose source IP differs
/// from the last known IP. The agent uses this to fast-path its own
/// heartbeat sweep (which otherwise runs on a timer) — it triggers a
/// fresh IP enumeration the instant the server reports drift.
///
/// Wire schema must match the hub's emit shape. Properties are init-only
/// so the agent can't accidentally mutate a received event.
/// </summary>
public sealed record NetworkChangeEvent(
    string         DeviceId,
    DateTimeOffset DetectedAt,
    string[]?      PreviousLocalIps,
    string[]?      NewLocalIps,
    string?        PreviousWanIp,
    string?        NewWanIp);
