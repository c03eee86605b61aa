namespace BelriNo.Services.Credentials
{
    // A provider knows how to turn ONE kind of reference into a secret value.
    public interface ICredentialProvider
    {
        CredentialScheme Scheme { get; }
        Task<string?> ResolveAsync(CredentialReference reference, CancellationToken ct);
    }
}
