using System.Net.Http.Headers;

namespace BelriNo.Services.Credentials;

/// <summary>
/// Resolves a <c>cfkv://&lt;namespace&gt;/&lt;key&gt;</c> reference by GETting the GalvitecWorker's
/// <c>GET /kv/{namespace}/{key}</c> endpoint, which reads Cloudflare KV server-side. The agent
/// itself never needs a Cloudflare API token for this: it authenticates to the worker with a
/// bearer token supplied by the configured bearer provider.
/// </summary>
public sealed class CfkvCredentialProvider : ICredentialProvider
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly string _workerBaseUrl;
    private readonly Func<CancellationToken, Task<string?>> _bearerProvider;

    public CredentialScheme Scheme => CredentialScheme.Cfkv;

    /// <param name="httpFactory">Creates the client used for the GETs.</param>
    /// <param name="workerBaseUrl">The GalvitecWorker base URL.</param>
    /// <param name="bearerProvider">
    /// Returns the worker bearer token to present on each GET. Typically wired to
    /// ``resolver.ResolveAsync(Credentials:Cfkv:BearerRef)`` so the bearer itself is a
    /// <see cref="CredentialScheme.Wcm"/> or <see cref="CredentialScheme.Gsm"/> reference rather
    /// than plaintext. A null or empty result means "no bearer" and the request is sent without
    /// an Authorization header.
    /// </param>
    public CfkvCredentialProvider(
        IHttpClientFactory httpFactory,
        string workerBaseUrl,
        Func<CancellationToken, Task<string?>> bearerProvider)
    {
        _httpFactory = httpFactory;
        _workerBaseUrl = workerBaseUrl;
        _bearerProvider = bearerProvider;
    }

    public async Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct)
    {
        if (reference.Scheme != CredentialScheme.Cfkv)
        {
            throw new ArgumentException("not a cfkv reference", nameof(reference));
        }
        // Checked per call rather than in the constructor, so a host without this setting fails
        // only when a cfkv reference is actually resolved.
        if (string.IsNullOrWhiteSpace(_workerBaseUrl))
        {
            throw new CredentialResolutionException(
                "Credentials:Cfkv:WorkerBaseUrl not configured on this host");
        }

        var ns = reference.Primary;
        // ParseCfkv always sets Secondary to a non-blank key.
        var key = reference.Secondary!;

        // TrimEnd stops a base ending in '/' from producing "//kv". Escaping keeps a key such as
        // "a/b" as one path segment, sent as "a%2Fb".
        var url = $"{_workerBaseUrl.TrimEnd('/')}/kv/{Uri.EscapeDataString(ns)}/{Uri.EscapeDataString(key)}";

        using var http = _httpFactory.CreateClient();
        // Past 15 seconds SendAsync throws TaskCanceledException, which the resolver wraps.
        http.Timeout = TimeSpan.FromSeconds(15);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Fetched on every GET; nothing here caches it.
        var bearer = await _bearerProvider(ct);
        if (!string.IsNullOrEmpty(bearer))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            // Only the status code is reported; the URL and response body stay out of the message.
            throw new CredentialResolutionException(
                $"Cloudflare KV worker returned {(int)res.StatusCode}");
        }
        var value = await res.Content.ReadAsStringAsync(ct);
        // The body is returned verbatim, so a trailing newline would be part of the secret.
        if (string.IsNullOrEmpty(value))
        {
            throw new CredentialResolutionException("Cloudflare KV returned an empty value");
        }
        return value;
    }
}
