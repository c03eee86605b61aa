using System.Diagnostics;
using BelriNo.Models;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace BelriNo.Services;

/// <summary>
/// Main agent runtime. Enrolls with the API, keeps the local identity in sync,
/// sends a heartbeat every 5 minutes (every 30 s while a pipeline is active),
/// maintains the SignalR hub connection, registers the service watchdog at
/// startup, and forces a full hub rebuild if the connection has been down for
/// more than 5 minutes.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private readonly ILogger<AgentWorker> _log;
    private readonly IIdentityStore _store;
    private readonly EnrollmentClient _enroll;
    private readonly HubManager _hub;
    private readonly HeartbeatCollector _hb;
    private readonly LocalSnapshotCache _cache;
    private int _enrollFailCount;

    /// <summary>
    /// MinValue makes now minus this huge, so the first re-enroll is never rate-limited.
    /// </summary>
    private DateTimeOffset _lastReenroll = DateTimeOffset.MinValue;

    /// <summary>
    /// MinValue lets the first forced rebuild through at once, for the same reason.
    /// </summary>
    private DateTimeOffset _lastForcedRebuild = DateTimeOffset.MinValue;

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HeartbeatIntervalActive = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MinReenrollGap = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ForceRebuildAfter = TimeSpan.FromMinutes(5);

    public AgentWorker(
        ILogger<AgentWorker> log,
        IIdentityStore store,
        EnrollmentClient enroll,
        HubManager hub,
        HeartbeatCollector hb,
        LocalSnapshotCache cache)
    {
        _log = log;
        _store = store;
        _enroll = enroll;
        _hub = hub;
        _hb = hb;
        _cache = cache;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("BelriNo starting (identity at {Path})", _store.IdentityPath);

        // Register the watchdog on every start; the in-process watchdog
        // below is the backstop.
        RegisterWatchdog();

        // Wire the 401-recovery callback so HubManager can trigger a full
        // wipe + re-enroll if the server rejects our identity.
        _hub.OnAuthFailure = () => Task.Run(() => Reenroll(stoppingToken), stoppingToken);

        // Identity load / enroll loop.
        Models.Identity? identity = _store.Load();
        if (identity is null)
        {
            identity = await EnrollLoop(stoppingToken);
        }
        // EnrollLoop only gives back null when stop was requested.
        if (identity is null) return; // cancelled

        _cache.SetIdentity(identity.DeviceId, identity.ServerUrl);

        // A failed first connect does not stop the agent. The loop below still runs, and
        // EnsureHubConnectedAsync rebuilds the connection after 5 minutes down.
        try { await _hub.ConnectAsync(identity, stoppingToken); }
        catch (Exception ex) { _log.LogError(ex, "Hub connect failed; SignalR auto-reconnect will retry"); }

        // Initial heartbeat.
        await CollectAndSendAsync(identity, stoppingToken);

        // Main loop: heartbeat on the HeartbeatInterval cadence (faster while a
        // pipeline is active), write the health file and run the in-process
        // liveness watchdog every 15 s.
        var next = DateTime.UtcNow.Add(HeartbeatInterval);
        while (!stoppingToken.IsCancellationRequested)
        {
            // The deadline is only checked once per 15 s tick, so a heartbeat can fire up to about
            // 15 s late. The first loop heartbeat always uses the 5-minute interval, even when a
            // pipeline is active.
            if (DateTime.UtcNow >= next)
            {
                await CollectAndSendAsync(identity, stoppingToken);
                // Pipeline state is only re-read when a heartbeat fires. While it stays active,
                // heartbeats land roughly every 30 to 45 s because of the 15 s tick.
                next = DateTime.UtcNow.Add(PipelineStateActive() ? HeartbeatIntervalActive : HeartbeatInterval);
            }

            // The file is written every tick, not just on heartbeats. While this loop runs, the
            // external watchdog sees it at most about 15 s old, plus any rebuild wait, far below
            // its 10-minute stale limit.
            WriteHealthFile();
            await EnsureHubConnectedAsync(identity, stoppingToken);

            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void WriteHealthFile()
    {
        try
        {
            var lastConn = _hub.LastConnectedUtc;
            var snap = new AgentHealthSnapshot(
                UpdatedUtc: DateTimeOffset.UtcNow,
                Pid: Environment.ProcessId,
                Version: typeof(AgentWorker).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                HubState: _hub.ConnectionState.ToString(),
                LastConnectedUtc: lastConn == DateTimeOffset.MinValue ? null : lastConn,
                DisconnectedForSeconds: _hub.DisconnectedFor.TotalSeconds);
            AgentHealthFile.Write(snap, AgentHealthFile.HealthPath);
        }
        catch
        {
            // Never throw out of the health tick — file IO failures are
            // non-fatal to the agent itself.
        }
    }

    private void RegisterWatchdog()
    {
        WindowsWatchdog.Install(_log, (exe, args) => RunProcess(exe, args));
    }

    private static void RunProcess(string exe, string args, bool logErrors = true)
    {
        try
        {
            using var proc = new Process { StartInfo = new ProcessStartInfo
            {
                FileName = exe, Arguments = args,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            }};
            proc.Start();
            // Waits at most 5 s. A process still running after that is left alone.
            proc.WaitForExit(5000);
        }
        catch { /* best-effort; failure here is non-fatal */ }
    }

    /// <summary>
    /// Liveness watchdog: every 15 s tick, check how long the hub has sat in a
    /// non-Connected state. If it's been past <see cref="ForceRebuildAfter"/>
    /// (5 min) and no forced rebuild has been attempted inside that same window,
    /// tear down + rebuild the HubConnection.
    /// </summary>
    private async Task EnsureHubConnectedAsync(Models.Identity identity, CancellationToken ct)
    {
        try
        {
            var disconnectedFor = _hub.DisconnectedFor;
            // Below 5 minutes down, recovery is left to SignalR auto-reconnect.
            if (disconnectedFor < ForceRebuildAfter) return;

            // Rate-limit to avoid hammering the hub on a persistent problem.
            // Use _lastForcedRebuild BEFORE we overwrite it below so the
            // second iteration of this method actually sees the prior rebuild.
            var since = DateTimeOffset.UtcNow - _lastForcedRebuild;
            // After one rebuild, the next comes at the earliest 5 minutes later. For example, with
            // the hub still down, rebuilds fire at about 5 and 10 minutes.
            if (since < ForceRebuildAfter) return;

            // Stamped before the rebuild, so a failed or timed-out attempt still counts toward the
            // rate limit.
            _lastForcedRebuild = DateTimeOffset.UtcNow;
            _log.LogError("Hub has been {State} for {Min:0.0} min — in-process watchdog forcing FULL client rebuild (cancelling any wedged connect attempt).",
                _hub.ConnectionState, disconnectedFor.TotalMinutes);

            // Reload identity fresh — a re-enroll may have rotated it and
            // there's no point calling Connect with a dead API key.
            var fresh = _store.Load() ?? identity;

            // Await with a hard 2-min timeout. Awaiting directly serialises the
            // tick with the rebuild and bounds the worst case.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The tick blocks for up to 2 minutes and no health file is written meanwhile. That is
            // still well inside the external watchdog's 10-minute stale window.
            cts.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                // The filter swallows the 2-minute timeout and other failures. Cancellation from
                // the stop token passes through to the outer catch, which logs it as a warning.
                await _hub.ForceRebuildAsync(fresh, cts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Watchdog full rebuild failed; supervisor keeps retrying and this watchdog will fire again in {Min} min.", ForceRebuildAfter.TotalMinutes);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Hub liveness check failed");
        }
    }

    private static bool PipelineStateActive()
    {
        try
        {
            // Path can be overridden via GCC_PIPELINE_STATE_PATH env var.
            var path = Environment.GetEnvironmentVariable("GCC_PIPELINE_STATE_PATH")
                       ?? "/var/lib/gcc/pipeline-state.json";
            if (!File.Exists(path)) return false;
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
            // Only the file's write time is checked, never its contents. A write within the last
            // 45 minutes counts as active, and a missing file or any error counts as idle.
            return age < TimeSpan.FromMinutes(45);
        }
        catch { return false; }
    }

    private async Task CollectAndSendAsync(Models.Identity fallbackId, CancellationToken ct)
    {
        try
        {
            // The store is reloaded on every heartbeat to pick up an identity rotated by Reenroll.
            // The passed-in identity covers the time when the file has been wiped.
            var id = _store.Load() ?? fallbackId;
            var hb = _hb.Collect(id.DeviceId);
            // The cache is updated before sending, so the local snapshot holds the latest
            // heartbeat even when the send fails.
            _cache.SetHeartbeat(hb, id.ServerUrl);
            try { await _hub.SendHeartbeatAsync(hb); }
            catch (Exception ex) { _log.LogWarning(ex, "Heartbeat send failed"); }
        }
        catch (Exception ex) { _log.LogWarning(ex, "Heartbeat collect failed"); }
    }

    /// <summary>Retry loop (every 60 s) until enroll succeeds or stop is requested.</summary>
    private async Task<Models.Identity?> EnrollLoop(CancellationToken ct)
    {
        Models.Identity? identity = null;
        // The first attempt runs at once. Each retry below waits 60 s before trying.
        try { identity = await _enroll.EnrollAsync(ct); _enrollFailCount = 0; }
        catch (Exception ex) { _enrollFailCount++; LogEnrollmentFailure(ex, false); }

        while (identity is null && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), ct);
                identity = await _enroll.EnrollAsync(ct);
                _enrollFailCount = 0;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _enrollFailCount++; LogEnrollmentFailure(ex, true); }
        }
        // This is null only when cancelled. Otherwise the loop keeps going until enrollment
        // succeeds.
        return identity;
    }

    /// <summary>Centralised enrollment failure logging with actionable hints based on error type.</summary>
    private void LogEnrollmentFailure(Exception ex, bool isRetry)
    {
        // The checks below run in order and the first match wins. An exception matching several
        // categories gets the earliest label: access denied, then transport, then authentication.
        var label = isRetry ? "Enrollment retry failed" : "Enrollment failed; will retry every 60s";

        // Access denied writing identity — the service account lacks write permission.
        if (ex is System.UnauthorizedAccessException ||
            ex.InnerException is System.UnauthorizedAccessException ||
            ex.ToString().Contains("UnauthorizedAccess", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogError(ex,
                "{Label} — ACCESS DENIED writing identity file at {Path}. " +
                "The service account (NT AUTHORITY\\LocalService) lacks write permission. " +
                @"Fix: re-run the BelriNo installer, or manually run: icacls ""{Dir}"" /grant *S-1-5-19:(OI)(CI)M /T /C",
                label, _store.IdentityPath, Path.GetDirectoryName(_store.IdentityPath));
            return;
        }

        // Transport-level failure — DNS miss, connection refused, SSL handshake failure, timeout.
        if (ex is System.Net.Http.HttpRequestException ||
            ex.ToString().Contains("HttpRequestException", StringComparison.OrdinalIgnoreCase) ||
            ex.ToString().Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
            ex.ToString().Contains("No connection could be made", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(ex,
                "{Label} (attempt #{N}) — cannot reach the GALVITEC API. " +
                "Verify api.agent-hub.example is reachable and the cloudflared tunnel is running.",
                label, _enrollFailCount);
            return;
        }

        // 401 Unauthorized / 403 Forbidden — ProductKey is wrong or revoked.
        if (ex.ToString().Contains("401") || ex.ToString().Contains("403") ||
            ex.ToString().Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            ex.ToString().Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogError(ex,
                "{Label} (attempt #{N}) — authentication rejected. " +
                "The ProductKey / ServerUrl in the registry may " +
                "be wrong or the key has been revoked.",
                label, _enrollFailCount);
            return;
        }

        // Everything else — log with full exception detail so the operator can diagnose.
        _log.LogWarning(ex, "{Label} (attempt #{N})", label, _enrollFailCount);
    }

    /// <summary>
    /// Runs on the thread pool via OnAuthFailure. Calls within 2 minutes of the previous attempt
    /// are dropped, whatever that attempt's outcome.
    /// </summary>
    private async Task Reenroll(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastReenroll < MinReenrollGap)
        {
            _log.LogWarning("Skipping re-enroll — last attempt was {Ago}s ago", (now - _lastReenroll).TotalSeconds);
            return;
        }
        // Stamped before the attempt, so failed re-enrolls are also rate-limited.
        _lastReenroll = now;

        try
        {
            _log.LogWarning("Wiping identity for re-enrollment");
            // The identity file is deleted before enrolling. If enrollment then fails, heartbeats
            // and rebuilds fall back to the identity already in memory.
            try { File.Delete(_store.IdentityPath); } catch { /* ignore */ }

            var fresh = await _enroll.EnrollAsync(ct);
            // A null result neither reconnects nor counts as a failure.
            if (fresh is not null)
            {
                _enrollFailCount = 0;
                _log.LogInformation("Re-enrolled. Reconnecting hub.");
                try { await _hub.ConnectAsync(fresh, ct); }
                catch (Exception ex) { _log.LogWarning(ex, "Post-reenroll hub connect failed; SignalR retry will pick it up"); }
            }
        }
        catch (Exception ex)
        {
            _enrollFailCount++;
            LogEnrollmentFailure(ex, true);
        }
    }
}
