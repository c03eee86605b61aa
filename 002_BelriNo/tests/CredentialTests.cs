using System.Diagnostics;
using System.Net;
using BelriNo.Services.Credentials;
using Microsoft.Extensions.DependencyInjection;

namespace BelriNo.Tests;

public class CredentialTests
{
    [Theory]
    [InlineData("gsm://db-pass/3", CredentialScheme.Gsm, "db-pass", "3")]
    [InlineData("gsm://db-pass", CredentialScheme.Gsm, "db-pass", "latest")]
    [InlineData("gsm://db-pass/", CredentialScheme.Gsm, "db-pass", "latest")]
    [InlineData("cfkv://smart-tokens/a/b", CredentialScheme.Cfkv, "smart-tokens", "a/b")]
    [InlineData("WCM://winagent/worker-bearer", CredentialScheme.Wcm, "winagent/worker-bearer", null)]
    [InlineData("vaultrepo:///secrets/app.json#db.password", CredentialScheme.VaultRepo, "secrets/app.json", "db.password")]
    [InlineData("vaultrepo://a.json#x#y", CredentialScheme.VaultRepo, "a.json", "x#y")]
    public void Parse_SplitsEachSchemesShape(string raw, CredentialScheme scheme, string primary, string? secondary) =>
        Assert.Equal(new CredentialReference(scheme, raw, primary, secondary), CredentialReference.Parse(raw));

    [Theory]
    [InlineData("")]
    [InlineData("gsm")]
    [InlineData("gsm://")]
    [InlineData("gsm:///1")]
    [InlineData("gsm://a\nb")]
    [InlineData("cfkv://ns")]
    [InlineData("cfkv://ns/")]
    [InlineData("wcm://a/../b")]
    [InlineData("vaultrepo://../x.json")]
    [InlineData("vaultrepo://a.json#")]
    [InlineData("vaultrepo:///")]
    [InlineData("ftp://host/file")]
    public void Parse_RefusesMalformedReferences(string raw)
    {
        Assert.Throws<FormatException>(() => CredentialReference.Parse(raw));
        Assert.False(CredentialReference.TryParse(raw, out _));
    }

    [Theory]
    [InlineData("gsm://x", true)]
    [InlineData("VaultRepo://x.json", true)]
    [InlineData("hunter2", false)]
    [InlineData(null, false)]
    public void LooksLikeReference_OnlyForKnownSchemes(string? value, bool expected) =>
        Assert.Equal(expected, CredentialReference.LooksLikeReference(value));

    [Fact]
    public async Task Resolver_GivesOneExceptionTypeForEveryFailure()
    {
        var none = await Assert.ThrowsAsync<CredentialResolutionException>(() => new CredentialResolver([]).ResolveAsync("gsm://x", default));
        Assert.Contains("no provider", none.Message);

        var empty = await Assert.ThrowsAsync<CredentialResolutionException>(() => Resolver(() => Task.FromResult<string?>("")).ResolveAsync("gsm://x", default));
        Assert.Contains("empty secret", empty.Message);

        var wrapped = await Assert.ThrowsAsync<CredentialResolutionException>(() => Resolver(() => throw new TimeoutException()).ResolveAsync("gsm://x", default));
        Assert.IsType<TimeoutException>(wrapped.InnerException);

        var miss = new CredentialResolutionException("miss");
        Assert.Same(miss, await Assert.ThrowsAsync<CredentialResolutionException>(() => Resolver(() => throw miss).ResolveAsync("gsm://x", default)));

        static CredentialResolver Resolver(Func<Task<string?>> answer) => new([new FakeProvider(answer)]);
    }

    [Fact]
    public async Task Cfkv_SendsTheBearerFromItsRef_AndRefusesNon2xx()
    {
        using var dir = new TempDir();
        var remote = Vault.Create(dir.Path, ("kv-bearer.txt", "kv-secret-bearer\n"));
        await using var worker = await StandIn.StartAsync("--KvBearer", "kv-secret-bearer");
        using var put = new HttpRequestMessage(HttpMethod.Put, "/kv/smart-tokens/tok_1") { Content = new StringContent("kv-value") };
        put.Headers.Authorization = new("Bearer", "kv-secret-bearer");
        (await worker.Http.SendAsync(put)).EnsureSuccessStatusCode();
        var resolver = Build(
            ("Credentials:Cfkv:WorkerBaseUrl", worker.Url),
            ("Credentials:Cfkv:BearerRef", "vaultrepo://kv-bearer.txt"),
            ("Credentials:VaultRepo:RemoteUrl", remote),
            ("Credentials:VaultRepo:RootPath", Path.Combine(dir.Path, "clone")));

        Assert.Equal("kv-value", await resolver.ResolveAsync("cfkv://smart-tokens/tok_1", default));
        var notFound = await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("cfkv://smart-tokens/tok_2", default));
        Assert.Contains("404", notFound.Message);
    }

    [Fact]
    public async Task VaultRepo_ClonesAndReadsFilesAndJsonFragments()
    {
        using var dir = new TempDir();
        var remote = Vault.Create(dir.Path,
            ("app/db.json", "{\"db\": {\"password\": \"s3cret\", \"port\": 5432}}"),
            ("app/plain.txt", "plain-token\n"));
        var resolver = Build(
            ("Credentials:VaultRepo:RemoteUrl", remote),
            ("Credentials:VaultRepo:RootPath", Path.Combine(dir.Path, "clone")));

        Assert.Equal("s3cret", await resolver.ResolveAsync("vaultrepo://app/db.json#db.password", default));
        Assert.Equal("5432", await resolver.ResolveAsync("vaultrepo://app/db.json#db.port", default));
        Assert.Equal("plain-token", await resolver.ResolveAsync("vaultrepo://app/plain.txt", default));
        Assert.True(Directory.Exists(Path.Combine(dir.Path, "clone", ".git")));
        await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("vaultrepo://app/db.json#db.user", default));
        await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("vaultrepo://app/missing.txt", default));
    }

    [Fact]
    public async Task VaultRepo_RefusesAGitTokenThatIsItselfAVaultRepoReference()
    {
        using var dir = new TempDir();
        var resolver = Build(
            ("Credentials:VaultRepo:RemoteUrl", Vault.Create(dir.Path, ("a.txt", "a"))),
            ("Credentials:VaultRepo:RootPath", Path.Combine(dir.Path, "clone")),
            ("Credentials:VaultRepo:GitTokenRef", "vaultrepo://token.txt"));

        var ex = await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("vaultrepo://a.txt", default));
        Assert.Contains("bootstrap loop", ex.Message);
    }

    [Fact]
    public async Task VaultRepo_SendsTheGitTokenAsAHeaderThatNoCommandLineShows()
    {
        using var dir = new TempDir();
        string? header = null;
        var onCommandLine = false;
        using var server = new LoopbackServer(req =>
        {
            if (req.Url!.AbsolutePath == "/kv/tokens/git") return (200, "git-token-1");
            header = req.Headers["Authorization"];
            onCommandLine = header is not null && Directory.GetDirectories("/proc").Select(ReadCommandLine).Any(c => c.Contains(header));
            return (404, "");
        });
        var resolver = Build(
            ("Credentials:Cfkv:WorkerBaseUrl", server.Url),
            ("Credentials:VaultRepo:RemoteUrl", server.Url + "/vault.git"),
            ("Credentials:VaultRepo:RootPath", Path.Combine(dir.Path, "clone")),
            ("Credentials:VaultRepo:GitTokenRef", "cfkv://tokens/git"));

        await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("vaultrepo://a.txt", default));
        Assert.Equal("Basic " + Convert.ToBase64String("x-access-token:git-token-1"u8.ToArray()), header);
        Assert.False(onCommandLine);

        static string ReadCommandLine(string proc)
        {
            try { return File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' '); }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }
    }

    [Fact]
    public async Task Gsm_DecodesThePayloadOfTheSecretVersion()
    {
        using var google = new LoopbackServer(req => req.Url!.AbsolutePath switch
        {
            "/computeMetadata/v1/instance/service-accounts/default/token" when req.Headers["Metadata-Flavor"] == "Google"
                => (200, "{\"access_token\": \"gsm-token\"}"),
            "/v1/projects/proj-1/secrets/db-pass/versions/latest:access" when req.Headers["Authorization"] == "Bearer gsm-token"
                => (200, "{\"payload\": {\"data\": \"" + Convert.ToBase64String("s3cret"u8.ToArray()) + "\"}}"),
            _ => (404, ""),
        });
        var resolver = Build([("Credentials:Gsm:ProjectId", "proj-1")],
            services => services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new ToLoopback(google.Port))));

        Assert.Equal("s3cret", await resolver.ResolveAsync("gsm://db-pass", default));
        await Assert.ThrowsAsync<CredentialResolutionException>(() => resolver.ResolveAsync("gsm://other", default));
    }

    [Fact]
    public async Task Wcm_RefusesOffWindows()
    {
        Assert.False(OperatingSystem.IsWindows());
        var ex = await Assert.ThrowsAsync<CredentialResolutionException>(() => Build().ResolveAsync("wcm://winagent/worker-bearer", default));
        Assert.Contains("only available on Windows", ex.Message);
    }

    private static ICredentialResolver Build(params (string Key, string Value)[] settings) => Build(settings, null);

    private static ICredentialResolver Build((string Key, string Value)[] settings, Action<IServiceCollection>? more)
    {
        var services = new ServiceCollection();
        services.AddCredentialResolver(Agent.Config(settings));
        more?.Invoke(services);
        return services.BuildServiceProvider().GetRequiredService<ICredentialResolver>();
    }

    private sealed class FakeProvider(Func<Task<string?>> answer) : ICredentialProvider
    {
        public CredentialScheme Scheme => CredentialScheme.Gsm;
        public Task<string?> ResolveAsync(CredentialReference reference, CancellationToken ct) => answer();
    }

    /// <summary>Sends every request to the loopback server instead of Google's hosts.</summary>
    private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>A bare git repository holding the given files on branch main.</summary>
internal static class Vault
{
    public static string Create(string dir, params (string Path, string Content)[] files)
    {
        var bare = Path.Combine(dir, "vault.git");
        var work = Path.Combine(dir, "vault-work");
        Git(dir, "init", "--quiet", "--bare", "-b", "main", bare);
        Git(dir, "init", "--quiet", "-b", "main", work);
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, path))!);
            File.WriteAllText(Path.Combine(work, path), content);
        }
        Git(work, "add", ".");
        Git(work, "-c", "user.name=test", "-c", "user.email=test@example.test", "commit", "--quiet", "-m", "vault");
        Git(work, "push", "--quiet", bare, "main");
        return bare;
    }

    private static void Git(string cwd, params string[] args)
    {
        var psi = new ProcessStartInfo("git", args) { WorkingDirectory = cwd, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }
}
