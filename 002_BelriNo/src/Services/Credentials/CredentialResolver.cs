namespace BelriNo.Services.Credentials;

/// <summary>
/// Scheme-aware resolver: parses a reference string and dispatches to whichever
/// <see cref="ICredentialProvider"/> owns that scheme.
/// </summary>
public sealed class CredentialResolver : ICredentialResolver
{
    private readonly IReadOnlyDictionary<CredentialScheme, ICredentialProvider> _providers;

    public CredentialResolver(IEnumerable<ICredentialProvider> providers)
    {
        var map = new Dictionary<CredentialScheme, ICredentialProvider>();
        foreach (var provider in providers)
        {
            // A later provider for the same scheme replaces an earlier one; duplicates never
            // throw.
            map[provider.Scheme] = provider;
        }
        _providers = map;
    }

    /// <summary>
    /// Parse runs synchronously, so a null or malformed reference throws FormatException straight
    /// to the caller rather than a CredentialResolutionException in the returned task.
    /// </summary>
    public Task<string> ResolveAsync(string? reference, CancellationToken ct) =>
        ResolveAsync(CredentialReference.Parse(reference ?? ""), ct);

    public async Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct)
    {
        if (!_providers.TryGetValue(reference.Scheme, out var provider))
        {
            throw new CredentialResolutionException(
                $"no provider registered for credential scheme '{reference.Scheme}'");
        }

        // Any other exception a provider throws is wrapped below so every caller sees one
        // consistent, catchable type that names the reference's scheme and keeps the real
        // reason as the inner exception.
        try
        {
            // The catch-all below also turns OperationCanceledException, from ct or an HTTP
            // timeout, into CredentialResolutionException.
            var secret = await provider.ResolveAsync(reference, ct);
            if (string.IsNullOrEmpty(secret))
            {
                // An empty result is treated like a miss for a uniform caller contract.
                throw new CredentialResolutionException(
                    $"provider '{reference.Scheme}' returned an empty secret for the given reference");
            }
            return secret;
        }
        catch (CredentialResolutionException)
        {
            // Already the documented "miss / unreachable / non-2xx / timeout / empty"
            // type and already carries a useful message -- re-wrapping it adds nothing.
            throw;
        }
        catch (Exception ex)
        {
            // The raw reference string is deliberately NOT echoed back; the scheme name is
            // the only reference-derived data that leaves this method.
            throw new CredentialResolutionException(
                $"failed to resolve a '{reference.Scheme}' reference", ex);
        }
    }

    /// <summary>
    /// When this returns false, provider is null despite the non-nullable signature.
    /// </summary>
    public bool TryGetProvider(CredentialScheme scheme, out ICredentialProvider provider) =>
        _providers.TryGetValue(scheme, out provider!);
}
