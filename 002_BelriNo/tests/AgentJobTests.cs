using System.IO.Pipes;
using System.Text.Json;
using BelriNo.Models;
using BelriNo.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelriNo.Tests;

// Jobs that need no central server. The health file and the network snapshot live at their
// fixed places in PlatformPaths.IdentityDirectory, so these tests don't run in parallel.
[Collection("agent files")]
public class AgentJobTests
{
    [Fact]
    public async Task Start_WithoutServer_LogsEnrollmentFailureAndKeepsRunning()
    {
        using var dir = new TempDir();
        var log = new ListLogger<AgentWorker>();
        var (worker, hub) = Agent.Worker(new IdentityStore(dir.Path), Agent.Config(("Galvitec:ServerUrl", "http://[::1]:1")), log);

        await worker.StartAsync(CancellationToken.None);
        await Agent.Until(() => log.Lines.Any(l => l.StartsWith("Enrollment failed; will retry every 60s (attempt #1) — cannot reach")));
        Assert.False(worker.ExecuteTask!.IsCompleted);

        await worker.StopAsync(CancellationToken.None);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task HealthFile_IsWrittenAndTheWatchdogLeavesAFreshOneAlone()
    {
        using var dir = new TempDir();
        var store = new IdentityStore(dir.Path);
        store.Save(new Identity("dev-1", "tok", DateTimeOffset.UtcNow.AddDays(1), "http://[::1]:1"));
        var (worker, hub) = Agent.Worker(store, Agent.Config());
        var started = DateTimeOffset.UtcNow;

        await worker.StartAsync(CancellationToken.None);
        await Agent.Until(() => AgentHealthFile.TryRead() is { } h && h.UpdatedUtc >= started);
        var health = AgentHealthFile.TryRead()!;
        await worker.StopAsync(CancellationToken.None);
        await hub.DisposeAsync();

        Assert.Equal(Environment.ProcessId, health.Pid);
        Assert.Equal("Disconnected", health.HubState);
        Assert.Null(WatchdogDecision.ShouldRestart(DateTimeOffset.UtcNow, health.UpdatedUtc, health.HubState, health.DisconnectedForSeconds));
    }

    [Fact]
    public async Task PoolNodeApi_ServesTheSentinelsLatestProbe()
    {
        using var dir = new TempDir();
        var port = Agent.FreePort();
        var cfg = Agent.Config(("Sentinel:LoopIntervalSec", "60"), ("PoolNode:Port", port.ToString()));
        var httpFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var sentinel = new GpuSentinelService(NullLogger<GpuSentinelService>.Instance, cfg, httpFactory, new IdentityStore(dir.Path));
        var api = new PoolNodeApi(sentinel, cfg, NullLogger<PoolNodeApi>.Instance);
        // The tray's sidecar posts for this node: the sentinel skips its POST but still probes.
        var home = Environment.GetEnvironmentVariable("HOME");
        var logs = Directory.CreateDirectory(Path.Combine(dir.Path, ".local", "share", "com.ellabex.tray", "sentinel-logs"));
        File.WriteAllText(Path.Combine(logs.FullName, "gpu-sentinel-sidecar.log"), "posted\n");
        Environment.SetEnvironmentVariable("HOME", dir.Path);

        await sentinel.StartAsync(CancellationToken.None);
        await api.StartAsync(CancellationToken.None);
        try { await Agent.Until(() => sentinel.Latest.Ts > DateTimeOffset.MinValue); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        using var http = new HttpClient();
        var served = JsonSerializer.Deserialize<SentinelSnapshot>(await http.GetStringAsync($"http://127.0.0.1:{port}/"))!;
        await api.StopAsync(CancellationToken.None);
        await sentinel.StopAsync(CancellationToken.None);

        Assert.Equal(Environment.MachineName, served.Node);
        Assert.Equal(sentinel.Latest.Ts, served.Ts);
        Assert.Equal(sentinel.Latest.Gpus.Count, served.Gpus.Count);
    }

    [Fact]
    public async Task LocalIpcServer_WritesTheCurrentSnapshotToEachClient()
    {
        var cache = new LocalSnapshotCache();
        cache.SetIdentity("dev-7", "http://[::1]:5000");
        cache.SetConnected(true);
        var server = new LocalIpcServer(cache, NullLogger<LocalIpcServer>.Instance);
        await server.StartAsync(CancellationToken.None);

        await using var pipe = new NamedPipeClientStream(".", LocalIpcServer.PipeName, PipeDirection.In);
        await pipe.ConnectAsync(5000);
        var snap = await JsonSerializer.DeserializeAsync<LocalSnapshot>(pipe);
        await server.StopAsync(CancellationToken.None);

        Assert.Equal("dev-7", snap!.DeviceId);
        Assert.Equal(Environment.MachineName, snap.Hostname);
        Assert.True(snap.Connected);
    }

    [Fact]
    public async Task NetworkChangeReactor_StartupCheckReportsAChangeToTheIdentitysServer_AndWritesTheSnapshot()
    {
        using var dir = new TempDir();
        string? reported = null;
        using var server = new LoopbackServer(req =>
        {
            if (req.Url!.AbsolutePath == "/api/agent/network-change") reported = req.Headers["Authorization"];
            return (200, "");
        });
        var store = new IdentityStore(dir.Path);
        store.Save(new Identity("dev-1", "tok", DateTimeOffset.UtcNow.AddDays(1), server.Url));
        var (_, hub) = Agent.Worker(store, Agent.Config());
        var path = Path.Combine(PlatformPaths.IdentityDirectory, "last-network-snapshot.json");
        Directory.CreateDirectory(PlatformPaths.IdentityDirectory);
        File.WriteAllText(path, "{\"LocalIps\": [{\"Ipv4\": \"203.0.113.9\"}], \"WanIp\": null, \"Ts\": \"2026-01-01T00:00:00Z\"}");
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1));
        var started = DateTime.UtcNow.AddSeconds(-1);
        var reactor = new NetworkChangeReactor(hub, store, NullLogger<NetworkChangeReactor>.Instance);

        await reactor.StartAsync(CancellationToken.None);
        await Agent.Until(() => File.GetLastWriteTimeUtc(path) >= started);
        await reactor.StopAsync(CancellationToken.None);

        Assert.Equal("Bearer tok", reported);

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var saved = doc.RootElement.GetProperty("LocalIps").EnumerateArray().Select(i => i.GetProperty("Ipv4").GetString());
        Assert.Equal(HeartbeatCollector.GetIpAddresses().Select(i => i.Ipv4), saved);
    }

    [Fact]
    public async Task CommandExecutor_RunsAScriptAndReportsItsOutput()
    {
        using var dir = new TempDir();
        var store = new IdentityStore(dir.Path);
        store.Save(new Identity("dev-9", "tok", DateTimeOffset.UtcNow.AddDays(1), "http://[::1]:1"));
        var executor = new CommandExecutor(store, NullLogger<CommandExecutor>.Instance);

        var result = await executor.RunAsync(new AgentCommand("c-1", "shell", "read", "echo hello; echo oops >&2"), CancellationToken.None);

        Assert.Equal(("c-1", "dev-9", 0, "hello\n", "oops\n", "completed"),
            (result.CommandId, result.DeviceId, result.ExitCode, result.Stdout, result.Stderr, result.Status));
    }

    [Fact]
    public async Task PatchApplier_AppliesACopyInsertPackage()
    {
        using var dir = new TempDir();
        var (installed, package) = Patches.Write(dir.Path, "hello world", "hello brave world",
            Patches.Copy(0, 6), Patches.Insert("brave "), Patches.Copy(6, 5));
        var output = Path.Combine(dir.Path, "new.bin");

        Assert.True(await PatchApplier.TryApplyAsync(installed, package, Patches.Sha("hello brave world"), output));
        Assert.Equal("hello brave world", File.ReadAllText(output));
    }
}

[CollectionDefinition("agent files", DisableParallelization = true)]
public class AgentFilesCollection;
