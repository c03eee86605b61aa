using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace BelriNo.Services;

/// <summary>
/// HTTP handlers for enrollment and the hub that survive a DNS outage: every connect resolves the
/// server's host afresh and remembers the addresses; when a later lookup fails, the connect goes to
/// the addresses that last resolved, so the agent stays reachable to a server it already knew.
/// </summary>
public sealed class ResilientDnsResolver(ILogger<ResilientDnsResolver> log)
{
    private readonly ConcurrentDictionary<string, IPAddress[]> _lastResolved = new(StringComparer.OrdinalIgnoreCase);

    public HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        ConnectCallback = ConnectAsync,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var addresses = await ResolveAsync(context.DnsEndPoint.Host, ct);
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct);
            if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
            _lastResolved[host] = addresses;
            return addresses;
        }
        catch (SocketException ex) when (_lastResolved.TryGetValue(host, out var known))
        {
            log.LogWarning(ex, "DNS lookup for {Host} failed; connecting to its last resolved addresses {Addresses}",
                host, string.Join(", ", known.Select(a => a.ToString())));
            return known;
        }
    }
}
