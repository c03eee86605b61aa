/*
 * Gets an OAuth access token for Google Cloud calls. GetAccessTokenAsync chooses between two
 * paths. When a key path is set and that file exists, it builds an RS256-signed JWT from the key
 * file and exchanges it at the key's token_uri. Otherwise it asks the GCE metadata server. Each
 * call creates its own client with a 15-second timeout, used by whichever path runs, and fetches a
 * new token without caching one. Non-2xx replies become CredentialResolutionException.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelriNo.Services.Credentials;

/// <summary>
/// <see cref="IGsmAccessTokenSource"/> for Google Cloud: service-account JWT grant when a key
/// file is configured, otherwise the GCE metadata server.
/// </summary>
public sealed class GoogleSaAccessTokenSource : IGsmAccessTokenSource
{
    private const string Scope = "https://www.googleapis.com/auth/cloud-platform";
    private const string MetadataTokenUrl =
        "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/token";

    private readonly IHttpClientFactory _httpFactory;
    private readonly string _keyPath;

    public GoogleSaAccessTokenSource(IHttpClientFactory httpFactory, string keyPath)
    {
        _httpFactory = httpFactory;
        _keyPath = keyPath;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        using var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(15);

        // A key path that is configured but names no existing file falls through to the metadata
        // server instead of failing.
        if (!string.IsNullOrWhiteSpace(_keyPath) && File.Exists(_keyPath))
        {
            return await FromServiceAccountKey(http, ct);
        }
        return await FromMetadataServer(http, ct);
    }

    private static async Task<string> FromMetadataServer(HttpClient http, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, MetadataTokenUrl);
        // The metadata server rejects token requests that lack this header.
        req.Headers.Add("Metadata-Flavor", "Google");
        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new CredentialResolutionException("metadata server did not return a GCP access token");
        }
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        // GetProperty throws KeyNotFoundException if the field is absent; the ?? only covers a
        // JSON null value.
        return doc.RootElement.GetProperty("access_token").GetString()
            ?? throw new CredentialResolutionException("metadata token response missing access_token");
    }

    private async Task<string> FromServiceAccountKey(HttpClient http, CancellationToken ct)
    {
        var keyJson = await File.ReadAllTextAsync(_keyPath, ct);
        using var keyDoc = JsonDocument.Parse(keyJson);
        var clientEmail = keyDoc.RootElement.GetProperty("client_email").GetString()!;
        var tokenUri = keyDoc.RootElement.GetProperty("token_uri").GetString()!;
        var privateKeyPem = keyDoc.RootElement.GetProperty("private_key").GetString()!;

        // One timestamp feeds both claims, so exp is iat plus 3300 seconds (55 minutes); for
        // example, iat 1000 gives exp 4300.
        var now = DateTimeOffset.UtcNow;
        var header = B64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }));
        var claims = B64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = clientEmail,
            scope = Scope,
            aud = tokenUri,
            iat = now.ToUnixTimeSeconds(),
            exp = now.AddMinutes(55).ToUnixTimeSeconds()
        }));
        var signingInput = $"{header}.{claims}";

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        // The signature covers the ASCII bytes of "header.claims" using SHA-256 with PKCS#1 v1.5
        // padding, which matches the RS256 alg declared in the header.
        var sig = rsa.SignData(Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var jwt = $"{signingInput}.{B64Url(sig)}";

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ["assertion"] = jwt
        });
        using var res = await http.PostAsync(tokenUri, form, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new CredentialResolutionException("service-account JWT grant was rejected by Google");
        }
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("access_token").GetString()
            ?? throw new CredentialResolutionException("token response missing access_token");
    }

    /// <summary>
    /// Produces base64url without padding. For example, bytes FB FF encode as "+/8=", which becomes
    /// "-_8".
    /// </summary>
    private static string B64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
