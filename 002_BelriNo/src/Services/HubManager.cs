using System.Net.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using BelriNo.Models;

namespace BelriNo.Services;

public sealed class HubManager : IAsyncDisposable
{
    private readonly ILogger<HubManager> _log;
    private readonly CommandExecutor _executor;
    private readonly LocalSnapshotCache _cache;
    private readonly ResilientDnsResolver _dns;
    private HubConnection? _conn;
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    // ConnectAttemptTimeout bounds a StartAsync that never completes or faults. On timeout the
    // attempt's linked CTS is cancelled and the attempt fails with a TimeoutException, so a
    // hung handshake never holds _connectLock indefinitely; the supervisor retries later.
    private static readonly TimeSpan SupervisorPollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectAttemptTimeout = TimeSpan.FromSeconds(75);
    /// <summary>
    /// While SignalR is still connecting or reconnecting on its own, the supervisor waits
    /// until the hub has been continuously disconnected this long before it rebuilds the
    /// connection from scratch (new HttpMessageHandler + new HubConnection).
    /// </summary>
    public static readonly TimeSpan RebuildWhenDownFor = TimeSpan.FromMinutes(5);

    private Models.Identity? _lastIdentity;
    private Task? _supervisorTask;
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly SemaphoreSlim _wakeSupervisor = new(0, int.MaxValue);

    /// <summary>
    /// The in-flight StartAsync's private linked CTS, set only for the span of the
    /// StartAsync await. ForceRebuildAsync cancels it so a stalled attempt releases
    /// _connectLock. Null whenever no connect attempt is live.
    /// </summary>
    private CancellationTokenSource? _attemptCts;
    private DateTimeOffset _lastConnectedUtc = DateTimeOffset.MinValue;
    private DateTimeOffset? _disconnectedSinceUtc;
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// Commands currently executing on this agent, indexed by CommandId → start time.
    /// Populated by the RunCommand handler before it waits for a concurrency slot, removed
    /// when the command finishes. Exposed read-only so hung commands are visible.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _inFlightCommands = new();
    public IReadOnlyDictionary<string, DateTimeOffset> InFlightCommands => _inFlightCommands;

    /// <summary>
    /// Cap on the number of server-dispatched commands allowed to execute on this agent at once.
    /// </summary>
    private readonly SemaphoreSlim _commandConcurrency = new(4, 4);

    public HubManager(ILogger<HubManager> log, CommandExecutor executor, LocalSnapshotCache cache, ResilientDnsResolver dns)
    {
        _log = log; _executor = executor; _cache = cache; _dns = dns;
    }

    public HubConnection? Connection => _conn;
    public bool IsConnected => _conn?.State == HubConnectionState.Connected;
    public HubConnectionState ConnectionState => _conn?.State ?? HubConnectionState.Disconnected;
    public DateTimeOffset LastConnectedUtc => _lastConnectedUtc;
    public TimeSpan DisconnectedFor => IsConnected
        ? TimeSpan.Zero
        : DateTimeOffset.UtcNow - (_disconnectedSinceUtc ?? _startedUtc);

    public Func<Task>? OnUpdatePush { get; set; }
    /// <summary>
    /// Fired when the hub closes due to what looks like an auth failure (401/403 in handshake).
    /// </summary>
    public Func<Task>? OnAuthFailure { get; set; }

    /// <summary>
    /// Public entry point for the SignalR connect. The first invocation starts the supervisor
    /// task that owns all reconnects from this point forward. Every invocation connects
    /// under _connectLock.
    /// </summary>
    public async Task ConnectAsync(Models.Identity id, CancellationToken ct)
    {
        EnsureSupervisorStarted();
        await _connectLock.WaitAsync(ct);
        try
        {
            await ConnectInternalAsync(id, ct);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// Cancels any connect attempt in flight, then disposes the existing connection and
    /// rebuilds it from scratch with the given identity.
    /// </summary>
    public async Task ForceRebuildAsync(Models.Identity id, CancellationToken ct)
    {
        // Cancel any StartAsync currently in flight BEFORE taking _connectLock, so a
        // stalled attempt doesn't keep the rebuild waiting.
        try { _attemptCts?.Cancel(); } catch (ObjectDisposedException) { /* attempt already completed + disposed */ }
        await ConnectAsync(id, ct);
    }

    private async Task ConnectInternalAsync(Models.Identity id, CancellationToken ct)
    {
        _lastIdentity = id;
        // ALWAYS dispose the existing connection and rebuild from scratch.
        if (_conn is not null)
        {
            var old = _conn;
            _conn = null;
            MarkDisconnected();
            _log.LogInformation("Disposing previous HubConnection before reconnecting (full client rebuild).");
            try { await old.DisposeAsync(); } catch { }
        }

        var url = id.ServerUrl.TrimEnd('/') + "/agent-hub";
        var agentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        var retry = new InfiniteRetryPolicy();
        var conn = new HubConnectionBuilder()
            .WithUrl(url, opt =>
            {
                opt.Headers["X-Device-Id"] = id.DeviceId;
                opt.Headers["X-Hostname"] = Environment.MachineName;
                opt.Headers["X-Os"] = Environment.OSVersion.VersionString;
                opt.Headers["X-Os-Friendly"] = OsInfo.GetFriendlyOs();
                opt.Headers["X-Agent-Version"] = agentVersion;
                opt.AccessTokenProvider = () => Task.FromResult(id.BearerToken)!;

                // Every connection takes its HttpMessageHandler from the resolver.
                opt.HttpMessageHandlerFactory = _ => _dns.CreateHandler();
            })
            // Never give up unless the server rejects the identity; retries back off with ±20% jitter so reconnects spread out.
            .WithAutomaticReconnect(retry)
            .Build();

        conn.On<AgentCommand>("RunCommand", cmd =>
        {
            _ = Task.Run(async () =>
            {
                // Set BEFORE semaphore wait so commands queued behind the cap are visible too.
                _inFlightCommands[cmd.CommandId] = DateTimeOffset.UtcNow;
                await _commandConcurrency.WaitAsync();
                try
                {
                    _log.LogInformation("Command {Type}/{Tier} {CommandId} (in-flight: {Count})",
                        cmd.Type, cmd.Tier, cmd.CommandId, _inFlightCommands.Count);
                    var result = await _executor.RunAsync(cmd, CancellationToken.None);
                    await conn.InvokeAsync("CommandResult", result);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "RunCommand {CommandId} failed unexpectedly", cmd.CommandId);
                }
                finally
                {
                    _commandConcurrency.Release();
                    _inFlightCommands.TryRemove(cmd.CommandId, out _);
                }
            });
            return Task.CompletedTask;
        });

        conn.On<object?>("Update", async _ =>
        {
            _log.LogInformation("Server pushed Update");
            if (OnUpdatePush is not null)
            {
                try
                {
                    await OnUpdatePush.Invoke();
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "OnUpdatePush failed");
                }
            }
        });

        conn.Reconnecting += err =>
        {
            // Stale-conn guard: ignore events from connections we've already replaced.
            if (!ReferenceEquals(conn, _conn)) return Task.CompletedTask;
            MarkDisconnected();
            _log.LogWarning(err, "SignalR reconnecting");
            return Task.CompletedTask;
        };
        conn.Reconnected += cid =>
        {
            // Reconnected on a replaced conn would mark the WRONG connection as up.
            if (!ReferenceEquals(conn, _conn)) return Task.CompletedTask;
            MarkConnected();
            _log.LogInformation("SignalR reconnected {Cid}", cid);
            return Task.CompletedTask;
        };

        // Closed event: auth failures trigger the re-enrollment callback so the agent doesn't
        // keep reconnecting with a dead identity; any other close wakes the supervisor.
        conn.Closed += async err =>
        {
            // Stale-conn guard: a replaced conn closing must not trigger re-enrollment.
            if (!ReferenceEquals(conn, _conn)) return;
            MarkDisconnected();
            _log.LogWarning(err, "SignalR closed");
            if (LooksLikeAuthFailure(retry.Rejection ?? err) && OnAuthFailure is not null)
            {
                _log.LogWarning("Treating close as auth failure — triggering re-enrollment");
                try { await OnAuthFailure(); }
                catch (Exception ex) { _log.LogError(ex, "OnAuthFailure handler failed"); }
                return;
            }
            // Wake the supervisor NOW instead of waiting for the next poll tick.
            _wakeSupervisor.Release();
        };

        _conn = conn;

        // The private linked CTS is published as _attemptCts ONLY for the await below, so
        // ForceRebuildAsync can cancel it; it also cancels itself after ConnectAttemptTimeout.
        var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attemptCts.CancelAfter(ConnectAttemptTimeout);
        _attemptCts = attemptCts;
        try
        {
            await conn.StartAsync(attemptCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our attempt was cancelled, not the caller's token.
            throw new TimeoutException($"Hub connect attempt exceeded {ConnectAttemptTimeout.TotalSeconds:0}s (attempt timeout — supervisor will retry).");
        }
        finally
        {
            _attemptCts = null;
            attemptCts.Dispose();
        }
        MarkConnected();
        _log.LogInformation("SignalR connected to {Url}", url);
    }

    /// <summary>
    /// The single owner of all reconnects past the initial connect. Wakes every
    /// SupervisorPollInterval or when the Closed handler signals, and rebuilds the
    /// connection when the hub is not Connected.
    /// </summary>
    private void EnsureSupervisorStarted()
    {
        if (_supervisorTask is not null) return;
        lock (_lifetimeCts)
        {
            if (_supervisorTask is null)
                _supervisorTask = Task.Run(() => SupervisorLoopAsync(_lifetimeCts.Token));
        }
    }

    private async Task SupervisorLoopAsync(CancellationToken ct)
    {
        _log.LogInformation(
            "Hub reconnect supervisor started (poll {Poll}s, backoff cap {Cap}s, jitter ±{Jitter:P0}).",
            SupervisorPollInterval.TotalSeconds,
            ReconnectBackoff.MaxDelay.TotalSeconds,
            0.2);

        var attempt = 0;
        // Wait is SupervisorPollInterval while healthy and ReconnectBackoff.NextDelay(attempt)
        // after a failed rebuild.
        var nextWait = SupervisorPollInterval;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Three sources of wake-up:
                //   1) timeout — periodic poll.
                //   2) Closed handler releases this signal immediately when the hub drops.
                //   3) CancellationToken — agent shutdown
                try { await _wakeSupervisor.WaitAsync(nextWait, ct); }
                catch (OperationCanceledException) { break; }
                // Drain any extra signals so we don't immediately re-run on a queued release.
                while (_wakeSupervisor.CurrentCount > 0) await _wakeSupervisor.WaitAsync(0, CancellationToken.None);
                if (ct.IsCancellationRequested) break;

                var cur = ConnectionState;
                if (cur == HubConnectionState.Connected)
                {
                    // Reset attempt counter on every healthy tick so a future drop starts
                    // the backoff curve from 0 again.
                    attempt = 0;
                    nextWait = SupervisorPollInterval;
                    continue;
                }

                var id = _lastIdentity;
                if (id is null)
                {
                    // No identity captured yet — nothing to reconnect with.
                    nextWait = SupervisorPollInterval;
                    continue;
                }

                // While SignalR is still connecting or reconnecting by itself, leave it alone
                // until the hub has been down for RebuildWhenDownFor.
                if ((cur == HubConnectionState.Connecting || cur == HubConnectionState.Reconnecting)
                    && DisconnectedFor < RebuildWhenDownFor)
                {
                    nextWait = SupervisorPollInterval;
                    continue;
                }
                attempt++;
                _log.LogWarning("Hub {State} (down {DownMin:0.0} min) — supervisor full-rebuild attempt #{Attempt}.",
                    cur, DisconnectedFor.TotalMinutes, attempt);
                try
                {
                    // ConnectAsync → ConnectInternalAsync disposes the old _conn and builds a
                    // fresh HubConnection every time.
                    await ConnectAsync(id, ct);
                    _log.LogInformation("Supervisor rebuild #{Attempt} succeeded.", attempt);
                    attempt = 0;
                    nextWait = SupervisorPollInterval;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    nextWait = ReconnectBackoff.NextDelay(attempt);
                    _log.LogWarning(ex, "Supervisor rebuild #{Attempt} failed; next attempt in {Wait:0.0}s (never gives up).",
                        attempt, nextWait.TotalSeconds);
                    // A rejected identity never heals by rebuilding: re-enroll, as the Closed handler does.
                    if (LooksLikeAuthFailure(ex) && OnAuthFailure is not null) await OnAuthFailure();
                }
            }
            catch (Exception ex)
            {
                // Outer guard: never let one bad iteration kill the supervisor task.
                _log.LogError(ex, "Hub supervisor iteration failed unexpectedly; continuing.");
                nextWait = SupervisorPollInterval;
            }
        }
        _log.LogInformation("Hub reconnect supervisor stopped.");
    }

    private void MarkConnected()
    {
        _lastConnectedUtc = DateTimeOffset.UtcNow;
        _disconnectedSinceUtc = null;
        _cache.SetConnected(true);
    }

    private void MarkDisconnected()
    {
        // Preserve the disconnected start time across Reconnecting → disconnect → Reconnecting
        // cycles. The gate that escalates a reconnect into a full rebuild keys off "how long
        // have we been down", which must NOT reset every time SignalR bounces through
        // Reconnecting. MarkConnected() is the only thing that clears it.
        _disconnectedSinceUtc ??= DateTimeOffset.UtcNow;
        _cache.SetConnected(false);
    }

    public async Task SendHeartbeatAsync(Models.Heartbeat hb)
    {
        if (_conn?.State == HubConnectionState.Connected)
            await _conn.InvokeAsync("Heartbeat", hb);
    }

    /// <summary>
    /// Pushes a NetworkChanged message to the hub. Throws InvalidOperationException
    /// when no connection is up.
    /// </summary>
    public async Task ReportNetworkChangeAsync(Models.NetworkChangeEvent evt)
    {
        if (_conn is null || _conn.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Hub not connected — cannot push NetworkChanged.");
        await _conn.InvokeAsync("NetworkChanged", evt);
    }

    public async ValueTask DisposeAsync()
    {
        try { _lifetimeCts.Cancel(); } catch { /* ignore */ }
        if (_supervisorTask is not null)
        {
            try { await _supervisorTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { /* ignore */ }
        }
        _lifetimeCts.Dispose();
        _connectLock.Dispose();
        if (_conn is not null) await _conn.DisposeAsync();
    }

    /// <summary>
    /// Best-effort detection of "the hub rejected our identity" vs transient network failure.
    /// SignalR surfaces these in the exception message during the negotiate handshake:
    /// "Response status code does not indicate success: 401 (Unauthorized)." or 403 (Forbidden).
    /// </summary>
    private static bool LooksLikeAuthFailure(Exception? err)
    {
        if (err is null) return false;
        var s = err.ToString();
        return s.Contains("401") || s.Contains("403")
            || s.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)
            || s.Contains("forbidden", StringComparison.OrdinalIgnoreCase);
    }

    // Delays for SignalR's automatic reconnect; the last one repeats until the server rejects
    // the identity. Each gets ±20% jitter so reconnects across agents don't synchronize.
    private static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
    };

    private sealed class InfiniteRetryPolicy : IRetryPolicy
    {
        /// <summary>The auth failure that ended the retries; Closed then reports only "retries exhausted".</summary>
        public Exception? Rejection { get; private set; }

        public TimeSpan? NextRetryDelay(RetryContext ctx)
        {
            // A rejected identity never heals by retrying: stop, so Closed triggers re-enrollment.
            if (LooksLikeAuthFailure(ctx.RetryReason))
            {
                Rejection = ctx.RetryReason;
                return null;
            }
            var baseDelay = Delays[Math.Min((int)ctx.PreviousRetryCount, Delays.Length - 1)];
            var jitter = 1.0 + 0.2 * (Random.Shared.NextDouble() * 2 - 1);
            return TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * jitter);
        }
    }
}
