using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using BelriNo.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

/// <summary>
/// Watches for network address changes and reports the new local IP set plus the (best-effort) WAN IP
/// to the central server, then forces a hub reconnect instead of waiting for SignalR's own retry backoff.
/// Complements the periodic heartbeat snapshot; it does not replace it.
/// </summary>
public sealed class NetworkChangeReactor : BackgroundService
{
    private readonly HubManager _hub;
    private readonly IIdentityStore _store;
    private readonly ILogger<NetworkChangeReactor> _log;

    // Debounce the burst of NetworkAddressChanged events fired back-to-back for a single adapter change:
    // one report per burst, acting on the last address set.
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);
    private Timer? _debounceTimer;
    private CancellationToken _serviceCt;

    // Minimum gap between forced reconnect attempts, so a flapping network can't storm the hub.
    private static readonly TimeSpan MinReconnectGap = TimeSpan.FromSeconds(10);
    private const string CanonicalServerUrl = "https://api.central-hub.example";
    private DateTimeOffset _lastReconnect = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);

    // Best-effort WAN IP discovery — a quick unauthenticated GET against IP echo services, tried in order;
    // first success wins, and a total failure just leaves WanIp null for that report.
    private static readonly TimeSpan WanLookupTimeout = TimeSpan.FromSeconds(5);
    private static readonly string[] WanIpEchoUrls =
    {
        // The server's own echo endpoint is preferred first.
        "https://api.central-hub.example/api/agent/whoami-ip",
        // Public fallbacks.
        "https://checkip.amazonaws.com",
        "https://ifconfig.me/ip",
    };

    private static readonly HttpClient _wanHttp = new() { Timeout = WanLookupTimeout };

    public NetworkChangeReactor(HubManager hub, IIdentityStore store, ILogger<NetworkChangeReactor> log)
    {
        _hub = hub;
        _store = store;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _serviceCt = stoppingToken;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        _log.LogInformation("NetworkChangeReactor registered; monitoring interface changes.");

        // Cover the startup case too: compare the boot-time snapshot against the persisted one so a change
        // that happened while the agent was down is still reported. Reconnect is NOT forced on this check.
        try
        {
            await HandleNetworkChangeAsync(stoppingToken, isStartupCheck: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Startup network-snapshot check failed (non-fatal).");
        }

        // Stay alive for the lifetime of the host; unregister the handler once stopping is requested.
        await Task.Delay(Timeout.Infinite, stoppingToken).ContinueWith(_ =>
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _debounceTimer?.Dispose();
            _log.LogInformation("NetworkChangeReactor stopped.");
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Called per OS NetworkAddressChanged event. Just re-arms a debounce timer — the actual report/reconnect
    /// work runs once per burst on a background task.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        _debounceTimer?.Dispose();
        _debounceTimer = new Timer(_ =>
        {
            _ = Task.Run(() => HandleNetworkChangeAsync(_serviceCt, isStartupCheck: false));
        }, null, DebounceDelay, Timeout.InfiniteTimeSpan);
    }

    private async Task HandleNetworkChangeAsync(CancellationToken ct, bool isStartupCheck)
    {
        // Rate-limit: never reconnect more than once per MinReconnectGap. Startup check is exempt.
        var now = DateTimeOffset.UtcNow;
        if (!isStartupCheck && now - _lastReconnect < MinReconnectGap)
        {
            _log.LogDebug("Network change deferred — last reconnect was {Ago}s ago.", (now - _lastReconnect).TotalSeconds);
            // Re-arm for the end of the gap, so a change with no later event is still handled.
            _debounceTimer?.Change(MinReconnectGap - (now - _lastReconnect), Timeout.InfiniteTimeSpan);
            return;
        }

        if (!await _reconnectLock.WaitAsync(TimeSpan.FromSeconds(5), ct))
        {
            return;
        }

        try
        {
            // Reset the gap timer BEFORE the (potentially slow) work below so a second burst arriving
            // mid-reconnect can't sneak through.
            _lastReconnect = DateTimeOffset.UtcNow;

            var previous = LoadLastKnownSnapshot();
            var currentLocalIps = HeartbeatCollector.GetIpAddresses();
            var currentWanIp = await TryGetWanIpAsync(ct);
            var current = new NetworkSnapshot(currentLocalIps, currentWanIp, DateTimeOffset.UtcNow);

            var changeEvent = DiffSnapshots(previous, current);
            if (changeEvent is not null)
            {
                _log.LogInformation("Network change detected: LocalIp {OldLocal} -> {NewLocal}, WanIp {OldWan} -> {NewWan}",
                    changeEvent.PreviousLocalIps is { Length: > 0 } ? string.Join(",", changeEvent.PreviousLocalIps) : "(none)",
                    changeEvent.NewLocalIps is { Length: > 0 } ? string.Join(",", changeEvent.NewLocalIps) : "(none)",
                    changeEvent.PreviousWanIp ?? "(unknown)",
                    changeEvent.NewWanIp ?? "(unknown)");

                // Report FIRST so the fresh IPs reach the server even if the forced reconnect below fails.
                await ReportNetworkChangeAsync(changeEvent, ct);
            }

            // Persist the new snapshot regardless of whether the reconnect succeeds.
            SaveSnapshot(current);

            if (isStartupCheck)
            {
                // Never reconnect from the startup check — reporting is enough for the boot case.
                return;
            }

            _log.LogInformation("Network address change detected. Disposing hub and reconnecting ...");
            var identity = _store.Load();
            if (identity is null)
            {
                _log.LogWarning("Network change: no identity on disk — skipping hub reconnect.");
                return;
            }

            // Reconnect to the server the identity was enrolled with; the canonical URL only when it names none.
            if (string.IsNullOrWhiteSpace(identity.ServerUrl))
            {
                identity = identity with { ServerUrl = CanonicalServerUrl };
            }

            // Small settle delay before redialing so the old interface can finish tearing down.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);

            try
            {
                await _hub.ConnectAsync(identity, ct);
                _log.LogInformation("Hub reconnected after network change.");

                // Re-report on the fresh connection in case the first report was lost mid-switch.
                if (changeEvent is not null && _hub.IsConnected)
                {
                    try
                    {
                        await _hub.ReportNetworkChangeAsync(changeEvent);
                    }
                    catch (Exception reReportEx)
                    {
                        _log.LogWarning(reReportEx, "Post-reconnect NetworkChange re-report failed (already delivered via HTTP fallback if that succeeded).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Not fatal — the hub's own reconnect policy will redial.
                _log.LogWarning(ex, "Hub reconnect after network change failed; SignalR retry policy will handle it. " +
                    "The IP/WAN change itself was still reported via the HTTP fallback above (if reachable).");
            }
        }
        finally
        {
            _reconnectLock.Release();
        }
    }

    /// <summary>
    /// Reports the change over the hub connection and additionally as a direct HTTP POST to the server,
    /// which covers the case where the hub is down because of the very network change being reported.
    /// </summary>
    private async Task ReportNetworkChangeAsync(NetworkChangeEvent evt, CancellationToken ct)
    {
        // Primary: via the live hub connection. Failure is expected while the hub isn't connected.
        try
        {
            await _hub.ReportNetworkChangeAsync(evt);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "NetworkChange hub report skipped/failed (expected if hub isn't connected yet).");
        }

        // Fallback/coverage: always ALSO POST directly to the server's HTTP endpoint.
        try
        {
            var identity = _store.Load();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The identity's own server: its bearer goes nowhere else.
            var serverUrl = string.IsNullOrWhiteSpace(identity?.ServerUrl) ? CanonicalServerUrl : identity.ServerUrl;
            using var req = new HttpRequestMessage(HttpMethod.Post,
                serverUrl.TrimEnd('/') + "/api/agent/network-change")
            {
                Content = JsonContent.Create(evt),
            };
            if (identity is not null)
            {
                req.Headers.Add("Authorization", "Bearer " + identity.BearerToken);
            }
            req.Headers.Add("X-Device-Id", evt.DeviceId);

            using var resp = await http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                _log.LogInformation("NetworkChange reported via HTTP fallback ({Status}).", (int)resp.StatusCode);
            }
            else
            {
                _log.LogWarning("NetworkChange HTTP fallback returned {Status}.", (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "NetworkChange HTTP fallback failed — change was detected locally but could not be reported to the server by any channel.");
        }
    }

    // -------------------------------------------------------------------
    // Snapshot persistence (last-network-snapshot.json in the identity directory)
    // -------------------------------------------------------------------

    // Durable across agent restarts, so a change that happened while the agent was down is still detected.
    private static string SnapshotPath =>
        Path.Combine(PlatformPaths.IdentityDirectory, "last-network-snapshot.json");

    private NetworkSnapshot? LoadLastKnownSnapshot()
    {
        try
        {
            var path = SnapshotPath;
            if (!File.Exists(path))
            {
                return null;
            }
            return JsonSerializer.Deserialize<NetworkSnapshot>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not load last-known network snapshot — treating as first run.");
            return null;
        }
    }

    private void SaveSnapshot(NetworkSnapshot snapshot)
    {
        try
        {
            Directory.CreateDirectory(PlatformPaths.IdentityDirectory);
            File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not persist network snapshot (non-fatal — next run will just re-detect from null baseline).");
        }
    }

    // -------------------------------------------------------------------
    // Detection — diff new snapshot vs last persisted one
    // -------------------------------------------------------------------

    private NetworkChangeEvent? DiffSnapshots(NetworkSnapshot? previous, NetworkSnapshot current)
    {
        if (previous is null)
        {
            // First-ever snapshot — nothing to diff against, so no change is reported.
            return null;
        }

        // Compare IPv4 addresses only; an IPv6-only difference is not reported as a change.
        var oldLocal = (previous.LocalIps ?? Array.Empty<IpAddressInfo>())
            .Select(i => i.Ipv4).Where(s => s is not null).Select(s => s!).OrderBy(s => s).ToArray();
        var newLocal = (current.LocalIps ?? Array.Empty<IpAddressInfo>())
            .Select(i => i.Ipv4).Where(s => s is not null).Select(s => s!).OrderBy(s => s).ToArray();

        var localChanged = !oldLocal.SequenceEqual(newLocal);
        var wanChanged = !string.Equals(previous.WanIp, current.WanIp, StringComparison.Ordinal) && current.WanIp is not null;

        if (!localChanged && !wanChanged)
        {
            return null;
        }

        var identity = _store.Load();
        return new NetworkChangeEvent(
            DeviceId: identity?.DeviceId ?? Environment.MachineName,
            DetectedAt: DateTimeOffset.UtcNow,
            PreviousLocalIps: oldLocal,
            NewLocalIps: newLocal,
            PreviousWanIp: previous.WanIp,
            NewWanIp: current.WanIp);
    }

    // -------------------------------------------------------------------
    // WAN IP discovery (best-effort, bounded, never fatal)
    // -------------------------------------------------------------------

    private async Task<string?> TryGetWanIpAsync(CancellationToken ct)
    {
        foreach (var url in WanIpEchoUrls)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(WanLookupTimeout);
                var raw = (await _wanHttp.GetStringAsync(url, cts.Token)).Trim();

                if (IPAddress.TryParse(raw, out _))
                {
                    return raw;
                }
                // if the whole body isn't a bare IP we just move on to the next provider
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "WAN IP lookup via {Url} failed; trying next provider (if any).", url);
            }
        }

        _log.LogDebug("All WAN IP lookup providers failed or timed out — WanIp will be null for this cycle.");
        return null;
    }

    private sealed record NetworkSnapshot(IpAddressInfo[]? LocalIps, string? WanIp, DateTimeOffset Ts);
}
