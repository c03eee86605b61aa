namespace BelriNo.Services.Credentials
{
    // Translates credential references into secret values, agent-side.
    public interface ICredentialResolver
    {
        // Raw reference string -> value.
        Task<string?> ResolveAsync(string? reference, CancellationToken ct);

        // Parsed reference -> value.
        Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct);

        // Provider registered for a scheme, if any.
        bool TryGetProvider(CredentialScheme scheme, out ICredentialProvider? provider);
    }
}
