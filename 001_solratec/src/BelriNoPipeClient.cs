using System.IO.Pipes;
using System.Text.Json;
using BelriNo.Models;

namespace SolraTec;

/// <summary>
/// Reads the local BelriNo agent's <see cref="LocalSnapshot"/> from its named pipe: the agent
/// writes one snapshot as JSON to each client, then closes.
/// </summary>
internal static class BelriNoPipeClient
{
    private const string PipeName = "BelriNo.LocalIpc";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>The agent's snapshot, or null when no agent answers in time or anything fails.</summary>
    public static async Task<LocalSnapshot?> TryGetSnapshotAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Timeout);
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.In, PipeOptions.Asynchronous);
            await pipe.ConnectAsync((int)Timeout.TotalMilliseconds, cts.Token).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<LocalSnapshot>(pipe, cancellationToken: cts.Token).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}
