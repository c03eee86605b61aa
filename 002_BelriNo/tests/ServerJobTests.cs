using System.Net.Http.Json;
using BelriNo.Models;
using BelriNo.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelriNo.Tests;

// The agent's server jobs against the central-server stand-in.
[Collection("agent files")]
public class ServerJobTests
{
    [Fact]
    public async Task Enrollment_ThenAHeartbeatArrivesOverTheHub()
    {
        await using var agent = await EnrolledAgent.StartAsync();

        await Agent.Until(() => agent.Server.Device(agent.DeviceId).GetProperty("heartbeatCount").GetInt32() > 0);
        var hb = agent.Server.Device(agent.DeviceId).GetProperty("lastHeartbeat");
        Assert.Equal(agent.DeviceId, hb.GetProperty("deviceId").GetString());
        Assert.Equal(HeartbeatCollector.GetIpAddresses().Length, hb.GetProperty("ipAddresses").GetArrayLength());
    }

    [Fact]
    public async Task Command_RunsOnTheAgentAndItsResultComesBack()
    {
        await using var agent = await EnrolledAgent.StartAsync();

        var sent = await agent.Server.Http.PostAsJsonAsync($"/api/devices/{agent.DeviceId}/commands",
            new AgentCommand("cmd-1", "shell", "read", "echo round-trip"));
        sent.EnsureSuccessStatusCode();

        await Agent.Until(() => agent.Server.Device(agent.DeviceId).GetProperty("commandResults").GetArrayLength() > 0);
        var result = agent.Server.Device(agent.DeviceId).GetProperty("commandResults")[0];
        Assert.Equal(("cmd-1", "round-trip\n", 0, "completed"), (result.GetProperty("commandId").GetString(),
            result.GetProperty("stdout").GetString(), result.GetProperty("exitCode").GetInt32(), result.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task RevokedToken_WipesTheIdentityAndEnrollsAgain()
    {
        await using var agent = await EnrolledAgent.StartAsync();

        (await agent.Server.Http.PostAsync($"/api/devices/{agent.DeviceId}/revoke", null)).EnsureSuccessStatusCode();

        await Agent.Until(() => agent.Store.Load() is { } id && id.DeviceId != agent.DeviceId);
        var fresh = agent.Store.Load()!.DeviceId;
        await Agent.Until(() => agent.Server.Device(fresh).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task StaleIdentityAtStart_IsRefusedAndTheAgentEnrollsAgain()
    {
        await using var server = await StandIn.StartAsync();
        using var dir = new TempDir();
        var store = new IdentityStore(dir.Path);
        store.Save(new Identity("gone", "not-issued", DateTimeOffset.UtcNow.AddDays(1), server.Url));
        var (worker, hub) = Agent.Worker(store, Agent.Config(("Galvitec:ServerUrl", server.Url)));

        await worker.StartAsync(CancellationToken.None);
        await Agent.Until(() => store.Load() is { DeviceId: not "gone" } && hub.IsConnected, 45);
        await worker.StopAsync(CancellationToken.None);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task ForcedRebuild_CountsTheDownTimeFromTheRebuild()
    {
        await using var agent = await EnrolledAgent.StartAsync();
        await Task.Delay(2000);

        var dead = agent.Store.Load()! with { ServerUrl = "http://[::1]:1" };
        await Assert.ThrowsAnyAsync<Exception>(() => agent.Hub.ForceRebuildAsync(dead, CancellationToken.None));
        Assert.InRange(agent.Hub.DisconnectedFor, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task UpdatePush_AbortsWhenTheInstallerHashDoesNotMatch()
    {
        using var updates = new TempDir();
        File.WriteAllText(Path.Combine(updates.Path, "BelriNo-99.0.0"), "not the published build");
        await using var agent = await EnrolledAgent.StartAsync("--Updates", updates.Path);
        File.WriteAllText(Path.Combine(updates.Path, "agent-updates.json"), $$"""
            {"defaultChannel": "stable", "channels": {"stable": {"version": "99.0.0",
             "url": "{{agent.Server.Url}}/updates/BelriNo-99.0.0", "sha256": "{{new string('0', 64)}}",
             "publishedAt": "2026-12-01T00:00:00Z", "patch": null} } }
            """);
        var log = new ListLogger<UpdaterService>();
        var updater = new UpdaterService(log, agent.Store, Agent.Config(), agent.Hub);
        await updater.StartAsync(CancellationToken.None);

        (await agent.Server.Http.PostAsync($"/api/devices/{agent.DeviceId}/update", null)).EnsureSuccessStatusCode();

        await Agent.Until(() => log.Lines.Contains("SHA256 mismatch on downloaded installer; aborting update"));
        Assert.Contains("Update available: 99.0.0 (current 1.0.0.0, channel stable)", log.Lines);
        await updater.StopAsync(CancellationToken.None);
    }

    /// <summary>The stand-in, and an agent worker that enrolled with it and connected its hub.</summary>
    private sealed class EnrolledAgent : IAsyncDisposable
    {
        private readonly TempDir _dir = new();
        private AgentWorker _worker = null!;

        public StandIn Server { get; private set; } = null!;
        public IdentityStore Store { get; private set; } = null!;
        public HubManager Hub { get; private set; } = null!;
        public string DeviceId { get; private set; } = "";

        public static async Task<EnrolledAgent> StartAsync(params string[] serverArgs)
        {
            var agent = new EnrolledAgent { Server = await StandIn.StartAsync(serverArgs) };
            agent.Store = new IdentityStore(agent._dir.Path);
            (agent._worker, agent.Hub) = Agent.Worker(agent.Store, Agent.Config(("Galvitec:ServerUrl", agent.Server.Url)));
            await agent._worker.StartAsync(CancellationToken.None);
            await Agent.Until(() => agent.Store.Load() is not null && agent.Hub.IsConnected);
            agent.DeviceId = agent.Store.Load()!.DeviceId;
            return agent;
        }

        public async ValueTask DisposeAsync()
        {
            await _worker.StopAsync(CancellationToken.None);
            await Hub.DisposeAsync();
            await Server.DisposeAsync();
            _dir.Dispose();
        }
    }
}
