// STAND-IN state of the GALVITEC central server, kept in memory: see CentralServerApp.cs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace CentralServer;

public sealed class DeviceRecord(string deviceId, string hostname, string token, JsonElement enrollment)
{
    public string DeviceId { get; } = deviceId;
    public string Hostname { get; } = hostname;
    public string Token { get; } = token;
    public JsonElement Enrollment { get; } = enrollment;
    public bool Revoked { get; set; }
    public HubCallerContext? Connection { get; set; }
    public string? ConnectionId => Connection?.ConnectionId;
    public JsonElement? LastHeartbeat { get; private set; }
    public int HeartbeatCount { get; private set; }
    public JsonElement? Hardware { get; set; }
    public List<JsonElement> CommandResults { get; } = [];
    public List<JsonElement> NetworkChanges { get; } = [];

    public void SetHeartbeat(JsonElement heartbeat)
    {
        lock (this)
        {
            LastHeartbeat = heartbeat;
            HeartbeatCount++;
        }
    }

    public void Add(List<JsonElement> list, JsonElement item)
    {
        lock (this) list.Add(item);
    }
}

public sealed class DeviceRegistry
{
    private readonly ConcurrentDictionary<string, DeviceRecord> _devices = new();
    private readonly List<JsonElement> _sentinel = [];

    public ConcurrentDictionary<string, string> Kv { get; } = new();

    public DeviceRecord Enroll(JsonElement request)
    {
        var hostname = request.TryGetProperty("hostname", out var h) ? h.GetString() ?? "" : "";
        var device = new DeviceRecord(Guid.NewGuid().ToString("N"), hostname,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), request.Clone());
        _devices[device.DeviceId] = device;
        return device;
    }

    public DeviceRecord? Find(string id) => _devices.GetValueOrDefault(id);

    public DeviceRecord? ByToken(string? token) =>
        _devices.Values.FirstOrDefault(d => !d.Revoked && d.Token == token);

    public DeviceRecord? ByConnection(string connectionId) =>
        _devices.Values.FirstOrDefault(d => d.ConnectionId == connectionId);

    public void Disconnect(string connectionId)
    {
        if (ByConnection(connectionId) is { } device) device.Connection = null;
    }

    /// <summary>Revokes the device's token and drops its hub connection, as a network failure would.</summary>
    public bool Revoke(string id)
    {
        if (Find(id) is not { } device) return false;
        device.Revoked = true;
        device.Connection?.GetHttpContext()?.Abort();
        return true;
    }

    public void AddSentinel(JsonElement heartbeat)
    {
        lock (_sentinel) _sentinel.Add(heartbeat.Clone());
    }

    public object Show(DeviceRecord device)
    {
        lock (device)
        lock (_sentinel)
            return new
            {
                device.DeviceId,
                device.Hostname,
                device.Revoked,
                Connected = device.Connection is not null,
                device.Enrollment,
                device.HeartbeatCount,
                device.LastHeartbeat,
                device.Hardware,
                CommandResults = device.CommandResults.ToArray(),
                NetworkChanges = device.NetworkChanges.ToArray(),
                SentinelHeartbeats = _sentinel
                    .Where(s => s.TryGetProperty("node", out var n) && n.GetString() == device.Hostname)
                    .ToArray(),
            };
    }
}
