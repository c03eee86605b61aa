using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelriNo.Services.Credentials;

/// <summary>DI wiring for the <c>Credentials:*</c> configuration section and the resolver.</summary>
public static class CredentialServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="CredentialOptions"/>, an <see cref="IGsmAccessTokenSource"/>, and
    /// an <see cref="ICredentialResolver"/> backed by GSM, CFKV, WCM and vault-repo providers.
    /// The CFKV worker bearer and the vault repo's git token are themselves references,
    /// resolved through the same resolver when <c>Credentials:Cfkv:BearerRef</c> or
    /// <c>Credentials:VaultRepo:GitTokenRef</c> is set.
    /// </summary>
    public static IServiceCollection AddCredentialResolver(
        this IServiceCollection services,
        IConfiguration config)
    {
        var opts = new CredentialOptions();
        // Bound once at registration; the lambdas below read this one instance, so later
        // configuration reloads are not picked up.
        config.GetSection("Credentials").Bind(opts);
        services.AddSingleton(opts);

        // Supplies the IHttpClientFactory that the providers above and below request.
        services.AddHttpClient();
        services.AddSingleton<IGsmAccessTokenSource>(sp => new GoogleSaAccessTokenSource(
            sp.GetRequiredService<IHttpClientFactory>(),
            opts.Gsm.ServiceAccountKeyPath));

        services.AddSingleton<ICredentialProvider>(sp => new GsmCredentialProvider(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<IGsmAccessTokenSource>(),
            opts.Gsm.ProjectId));

        services.AddSingleton<ICredentialProvider>(sp => new CfkvCredentialProvider(
            sp.GetRequiredService<IHttpClientFactory>(),
            opts.Cfkv.WorkerBaseUrl,
            async ct =>
            {
                if (string.IsNullOrWhiteSpace(opts.Cfkv.BearerRef))
                {
                    return null;
                }
                // Looked up at call time: the resolver is built from all providers, including this
                // one, so taking it as a constructor dependency would form a cycle.
                var resolver = sp.GetRequiredService<ICredentialResolver>();
                // Resolved again on every cfkv GET; nothing here caches the bearer.
                return await resolver.ResolveAsync(opts.Cfkv.BearerRef, ct);
            }));

        // Always registered, regardless of host OS.
        services.AddSingleton<ICredentialProvider>(_ => new WcmCredentialProvider());

        // The git token is resolved lazily through the resolver; a vaultrepo:// token
        // reference is refused because it could only be read from the repo it unlocks.
        services.AddSingleton<ICredentialProvider>(sp => new VaultRepoCredentialProvider(
            opts.VaultRepo,
            async ct =>
            {
                if (string.IsNullOrWhiteSpace(opts.VaultRepo.GitTokenRef))
                {
                    return null;
                }
                if (opts.VaultRepo.GitTokenRef.StartsWith("vaultrepo://", StringComparison.OrdinalIgnoreCase))
                {
                    throw new CredentialResolutionException(
                        "Credentials:VaultRepo:GitTokenRef must not be a vaultrepo:// reference (bootstrap loop)");
                }
                var resolver = sp.GetRequiredService<ICredentialResolver>();
                return await resolver.ResolveAsync(opts.VaultRepo.GitTokenRef, ct);
            }));

        // Receives every ICredentialProvider registered above; for a repeated scheme the last
        // registration wins.
        services.AddSingleton<ICredentialResolver>(sp =>
            new CredentialResolver(sp.GetServices<ICredentialProvider>()));
        return services;
    }
}
