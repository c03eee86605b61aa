/*
 * Runs as a hosted background service that waits once, then repeatedly collects an inventory
 * snapshot and posts it as JSON to the server, sleeping an hour between attempts. Each upload
 * reloads the identity, so a changed token or server takes effect on the next cycle.
 * ForceSampleAsync uses the same upload path outside the schedule.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using BelriNo.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

/// <summary>
/// Posts a HardwareSnapshot to the server on boot (after a short delay) and then
/// once an hour. Reads bearer + deviceId from the shared
/// <see cref="Models.Identity"/> record on every upload.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HardwareReporter : BackgroundService
{
    /// <summary>Delay after boot before the first inventory push.</summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan Interval     = TimeSpan.FromHours(1);

    private readonly ILogger<HardwareReporter> _log;
    private readonly IIdentityStore _store;
    private readonly HardwareCollector _hw;

    public HardwareReporter(ILogger<HardwareReporter> log, IIdentityStore store, HardwareCollector hw)
    {
        _log = log;
        _store = store;
        _hw = hw;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancellation during the initial wait ends the service with no upload.
        try { await Task.Delay(InitialDelay, ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Failures are logged and the loop continues. The hour is counted from the end of each
            // attempt, so the cycles drift by the upload time.
            try { await SendOnceAsync(ct); }
            catch (Exception ex) { _log.LogWarning(ex, "Hardware upload failed"); }

            try { await Task.Delay(Interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Force one upload now.</summary>
    public async Task ForceSampleAsync(CancellationToken ct = default)
    {
        try { await SendOnceAsync(ct); }
        catch (Exception ex) { _log.LogWarning(ex, "Forced hardware sample failed"); }
    }

    private async Task SendOnceAsync(CancellationToken ct)
    {
        var id = _store.Load();
        // Without a stored identity or token, nothing is collected or sent.
        if (id is null || string.IsNullOrEmpty(id.BearerToken)) return;

        var snap = _hw.Collect();
        // TrimEnd prevents a double slash when the stored server URL ends in '/'.
        var url = $"{id.ServerUrl.TrimEnd('/')}/api/devices/{id.DeviceId}/hardware";
        // A new client is created for each upload. Requests are bounded by the 30-second timeout
        // as well as by ct.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", id.BearerToken);
        var resp = await http.PostAsJsonAsync(url, snap, ct);
        // A non-success status is logged with its body instead of being thrown, so it does not
        // appear as a failed upload in the callers' catch blocks.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            _log.LogWarning("Hardware upload returned {Status}: {Body}", (int)resp.StatusCode, body);
        }
        else
        {
            _log.LogDebug("Hardware inventory uploaded ({Cpu} · {Ram}B · {Gpus} GPU)",
                snap.Cpu?.Model, snap.Ram?.TotalBytes, snap.Gpus?.Length ?? 0);
        }
    }
}
