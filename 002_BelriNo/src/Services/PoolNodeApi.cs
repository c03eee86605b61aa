using System.Net;
using System.Text.Json;

namespace BelriNo.Services;

/// <summary>
/// Serves this node's accelerator snapshot, <see cref="GpuSentinelService.Latest"/>, as JSON on
/// <c>http://127.0.0.1:{PoolNode:Port}/</c> (default 7311), so local pool software reads fresh GPU
/// data without probing again.
/// </summary>
public sealed class PoolNodeApi(GpuSentinelService sentinel, IConfiguration cfg, ILogger<PoolNodeApi> log) : BackgroundService
{
    private const int DefaultPort = 7311;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var port = cfg.GetValue("PoolNode:Port", DefaultPort);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            log.LogWarning(ex, "PoolNodeApi could not listen on port {Port}; the GPU snapshot is not served", port);
            return;
        }
        log.LogInformation("PoolNodeApi serving the GPU snapshot on http://127.0.0.1:{Port}/", port);

        using var stop = stoppingToken.Register(listener.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                var body = JsonSerializer.SerializeToUtf8Bytes(sentinel.Latest);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body, stoppingToken);
            }
            catch (Exception ex)
            {
                log.LogDebug(ex, "PoolNodeApi response failed");
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }
}
