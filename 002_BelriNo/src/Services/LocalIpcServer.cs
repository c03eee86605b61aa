using System.IO.Pipes;
using System.Text.Json;

namespace BelriNo.Services;

/// <summary>
/// Serves the agent's <see cref="LocalSnapshotCache"/> on the named pipe <c>BelriNo.LocalIpc</c>:
/// each client gets the current LocalSnapshot as JSON, then the pipe closes. The tray's
/// BelriNoPipeClient reads it.
/// </summary>
public sealed class LocalIpcServer(LocalSnapshotCache cache, ILogger<LocalIpcServer> log) : BackgroundService
{
    public const string PipeName = "BelriNo.LocalIpc";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        log.LogInformation("Local IPC listening on pipe {Pipe}", PipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken);
                await JsonSerializer.SerializeAsync(pipe, cache.Current, cancellationToken: stoppingToken);
                await pipe.FlushAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Local IPC client failed");
                try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
