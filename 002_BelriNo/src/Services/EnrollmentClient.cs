using System.Net.Http.Json;
using System.Reflection;
using BelriNo.Models;

namespace BelriNo.Services;

public sealed class EnrollmentClient(
    IConfiguration cfg, IIdentityStore store, ILogger<EnrollmentClient> log,
    IHostEnvironment env, ResilientDnsResolver dns)
{
    // Canonical admin endpoint. Used as a fallback when no ServerUrl is
    // configured, and as the override when the configured URL is banned
    // (see IsBannedUrl).
    private const string CanonicalServerUrl = "https://api.agenthub.example";

    // Substrings that indicate a ServerUrl is definitely NOT the canonical
    // admin endpoint and should be overridden. Matches any of:
    //   10.0.0.* (LAN IP)
    //   192.168.* / 172.16-31.* (RFC1918, would point at another device)
    //   old API hostname
    //   old admin hostname
    //   localhost / 127.0.0.1
    private static readonly string[] BannedUrlPatterns = new[]
    {
        "10.0.0.",
        "192.168.",
        "172.16.", "172.17.", "172.18.", "172.19.", "172.20.", "172.21.",
        "172.22.", "172.23.", "172.24.", "172.25.", "172.26.", "172.27.",
        "172.28.", "172.29.", "172.30.", "172.31.",
        "api.legacyhost.example",
        "admin.legacyhost.example",
        "localhost",        // Dev leakage
        "127.0.0.1",
    };

    public async Task<Identity> EnrollAsync(CancellationToken ct)
    {
        var serverUrl = ResolveAndSanitizeServerUrl();
        var productKey = ResolveProductKey();
        var hostname = Environment.MachineName;
        var osVersion = Environment.OSVersion.VersionString;
        var osFriendly = OsInfo.GetFriendlyOs();
        var agentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

        using var http = new HttpClient(dns.CreateHandler())
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };

        var req = new EnrollmentRequest(hostname, osVersion, agentVersion, "", productKey, osFriendly);
        log.LogInformation("Enrolling with {Server} as {Hostname}", serverUrl, hostname);

        var resp = await http.PostAsJsonAsync("/api/agent/enroll", req, ct);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<EnrollmentResponse>(ct)
                   ?? throw new InvalidOperationException("Empty enrollment response.");

        var identity = new Identity(
            DeviceId: body.DeviceId,
            BearerToken: body.AgentBearerToken,
            BearerExpires: body.BearerExpires,
            ServerUrl: serverUrl);
        store.Save(identity);
        log.LogInformation("Enrolled. DeviceId={DeviceId}", identity.DeviceId);
        return identity;
    }

    /// <summary>
    /// Single source of truth for the ServerUrl value we actually use. If the
    /// resolved URL matches a banned pattern (see IsBannedUrl), it is
    /// overridden to the canonical URL and appsettings.json + identity.json
    /// are rewritten in place so subsequent runs self-heal.
    ///
    /// Resolution order:
    ///   1. "Galvitec:ServerUrl" from configuration
    ///   2. GALVITEC_URL env var
    ///   3. Linux config file, if present
    ///   4. Legacy HKLM\SOFTWARE\EllaBex\Agent\ServerUrl
    ///   5. Canonical URL (hardcoded safety net)
    /// </summary>
    private string ResolveAndSanitizeServerUrl()
    {
        var (linuxServer, _) = PlatformPaths.ReadLinuxConfig();
        var raw = NotEmpty(cfg["Galvitec:ServerUrl"])
               ?? NotEmpty(Environment.GetEnvironmentVariable("GALVITEC_URL"))
               ?? NotEmpty(linuxServer)
               ?? NotEmpty(ReadRegistry("ServerUrl"))
               ?? CanonicalServerUrl;

        if (IsBannedUrl(raw))
        {
            log.LogWarning(
                "ServerUrl '{Bad}' points at a LAN IP or legacy alias — overriding to canonical URL '{Canonical}' and rewriting config.",
                raw, CanonicalServerUrl);
            TryRewriteConfigFile(raw, CanonicalServerUrl);
            return CanonicalServerUrl;
        }
        return raw;
    }

    private string ResolveProductKey()
    {
        var (_, linuxProduct) = PlatformPaths.ReadLinuxConfig();
        return NotEmpty(cfg["Galvitec:ProductKey"])
               ?? NotEmpty(Environment.GetEnvironmentVariable("GALVITEC_PRODUCT_KEY"))
               ?? NotEmpty(linuxProduct)
               ?? NotEmpty(ReadRegistry("ProductKey"))
               ?? "domain";   // reasonable default; admin can change it
    }

    private static bool IsBannedUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        foreach (var b in BannedUrlPatterns)
            if (url.Contains(b, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void TryRewriteConfigFile(string badUrl, string goodUrl)
    {
        try
        {
            var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(appSettingsPath)) return;

            var json = File.ReadAllText(appSettingsPath);
            // The bad URL might be quoted or embedded — just replace the
            // exact string. This is a tiny file and we're not going to
            // build a whole JSON editor for a one-URL rewrite.
            var newJson = json.Replace($"\"{badUrl}\"", $"\"{goodUrl}\"",
                                        StringComparison.OrdinalIgnoreCase);
            if (newJson == json)
            {
                // Maybe the URL isn't quoted. Do a plain-string replacement.
                newJson = json.Replace(badUrl, goodUrl, StringComparison.OrdinalIgnoreCase);
            }

            if (newJson != json)
            {
                // Back up, then write.
                File.Copy(appSettingsPath, appSettingsPath + ".bak", overwrite: true);
                File.WriteAllText(appSettingsPath, newJson, System.Text.Encoding.UTF8);
                log.LogInformation("Rewrote appsettings.json: '{Bad}' → '{Good}'", badUrl, goodUrl);
            }

            // Also rewrite the stored identity — identity.json owns its own ServerUrl.
            if (File.Exists(store.IdentityPath))
            {
                var id = store.Load();
                if (id is not null && IsBannedUrl(id.ServerUrl))
                {
                    var healed = id with { ServerUrl = goodUrl };
                    store.Save(healed);
                    log.LogInformation("Rewrote identity.json ServerUrl to canonical.");
                }
            }
        }
        catch (Exception ex)
        {
            // Non-fatal — we've already overridden the URL for this session.
            log.LogWarning(ex, "Failed to rewrite appsettings.json — will continue with canonical URL");
        }
    }

    private static string? NotEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static string? ReadRegistry(string valueName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\EllaBex\Agent", valueName, null) as string;
        }
        catch { return null; }
    }
}
