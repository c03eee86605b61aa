using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BelriNo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelriNo.Tests;

/// <summary>Collects formatted log lines so a test can read what the agent logged.</summary>
internal sealed class ListLogger<T> : ILogger<T>
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Lines.Enqueue(formatter(state, exception));
}

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belrino-test-").FullName;
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class Agent
{
    public static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)))
            .Build();

    /// <summary>The agent's worker and its collaborators, joined as Program.cs registers them.</summary>
    public static (AgentWorker Worker, HubManager Hub) Worker(IIdentityStore store, IConfiguration cfg, ILogger<AgentWorker>? log = null)
    {
        var dns = new ResilientDnsResolver(NullLogger<ResilientDnsResolver>.Instance);
        var cache = new LocalSnapshotCache();
        var hub = new HubManager(NullLogger<HubManager>.Instance,
            new CommandExecutor(store, NullLogger<CommandExecutor>.Instance), cache, dns);
        var enroll = new EnrollmentClient(cfg, store, NullLogger<EnrollmentClient>.Instance, new HostingEnvironment(), dns);
        var worker = new AgentWorker(log ?? NullLogger<AgentWorker>.Instance, store, enroll, hub, new HeartbeatCollector(), cache);
        return (worker, hub);
    }

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
            await Task.Delay(100);
        Assert.True(done(), "condition not reached in time");
    }
}

/// <summary>An HTTP server on loopback answering each request with the status and body given.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        Port = Agent.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                var (status, body) = answer(ctx.Request);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public void Dispose() => _listener.Close();
}

/// <summary>The central-server stand-in (stubs/CentralServer), started in process on loopback.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        Http = new HttpClient { BaseAddress = new Uri(url) };
    }

    public string Url { get; }
    public HttpClient Http { get; }

    public static async Task<StandIn> StartAsync(params string[] args)
    {
        var url = $"http://[::1]:{Agent.FreePort()}";
        var app = CentralServer.CentralServerApp.Build(["--urls", url, "--Logging:LogLevel:Default", "Warning", .. args]);
        await app.StartAsync();
        return new StandIn(app, url);
    }

    /// <summary>What the stand-in shows for the device.</summary>
    public System.Text.Json.JsonElement Device(string id) =>
        System.Text.Json.JsonDocument.Parse(Http.GetStringAsync($"/api/devices/{id}").GetAwaiter().GetResult()).RootElement;

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}
