using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BelriNo.Services.Credentials;

/// <summary>
/// Resolves a <c>gsm://&lt;name&gt;/&lt;version&gt;</c> reference through Google Secret Manager's REST
/// API (<c>versions/{version}:access</c>), authenticated with a bearer from the
/// <see cref="IGsmAccessTokenSource"/>, and returns the decoded <c>payload.data</c>.
/// </summary>
public sealed class GsmCredentialProvider : ICredentialProvider
{
    private const string ApiBase = "https://secretmanager.googleapis.com/v1";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IGsmAccessTokenSource _tokenSource;
    private readonly string _projectId;

    public CredentialScheme Scheme => CredentialScheme.Gsm;

    public GsmCredentialProvider(IHttpClientFactory httpFactory, IGsmAccessTokenSource tokenSource, string projectId)
    {
        _httpFactory = httpFactory;
        _tokenSource = tokenSource;
        _projectId = projectId;
    }

    public async Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct)
    {
        if (reference.Scheme != CredentialScheme.Gsm)
        {
            throw new ArgumentException("not a gsm reference", nameof(reference));
        }
        if (string.IsNullOrWhiteSpace(_projectId))
        {
            throw new CredentialResolutionException("Credentials:Gsm:ProjectId not configured on this host");
        }

        var url = $"{ApiBase}/projects/{Uri.EscapeDataString(_projectId)}/secrets/{Uri.EscapeDataString(reference.Primary)}" +
                  $"/versions/{Uri.EscapeDataString(reference.Secondary ?? "latest")}:access";

        using var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(15);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokenSource.GetAccessTokenAsync(ct));

        using var res = await http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new CredentialResolutionException($"Secret Manager returned {(int)res.StatusCode}");
        }
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("payload", out var payload)
            || !payload.TryGetProperty("data", out var data)
            || data.GetString() is not { Length: > 0 } base64)
        {
            throw new CredentialResolutionException("Secret Manager answer has no payload");
        }
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
