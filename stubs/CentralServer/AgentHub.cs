// STAND-IN hub of the GALVITEC central server: see CentralServerApp.cs.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace CentralServer;

/// <summary>
/// Admits an agent whose access token this server issued. The hub's HTTP requests with any other
/// token are refused with 401 (CentralServerApp); one revoked between negotiate and connect is
/// closed with a "401 Unauthorized" error. The agent answers both by enrolling again.
/// </summary>
public sealed class AgentHub(DeviceRegistry devices, ILogger<AgentHub> log) : Hub
{
    public override Task OnConnectedAsync()
    {
        var device = devices.ByToken(CentralServerApp.Bearer(Context.GetHttpContext()!))
            ?? throw new HubException("401 Unauthorized: access token not issued by this server, or revoked");
        device.Connection = Context;
        log.LogInformation("Hub connected {DeviceId} ({ConnectionId})", device.DeviceId, Context.ConnectionId);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        devices.Disconnect(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public void Heartbeat(JsonElement heartbeat) => From()?.SetHeartbeat(heartbeat);

    public void CommandResult(JsonElement result)
    {
        log.LogInformation("CommandResult {Result}", result.GetRawText());
        if (From() is { } device) device.Add(device.CommandResults, result);
    }

    public void NetworkChanged(JsonElement change)
    {
        log.LogInformation("NetworkChanged {Change}", change.GetRawText());
        if (From() is { } device) device.Add(device.NetworkChanges, change);
    }

    private DeviceRecord? From() => devices.ByConnection(Context.ConnectionId);
}
