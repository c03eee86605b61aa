using Meziantou.Framework.Win32;

namespace BelriNo.Services.Credentials;

/// <summary>
/// Resolves a <c>wcm://&lt;target&gt;</c> reference to the secret of the Windows Credential Manager
/// generic credential whose target is the reference's body. Refuses off Windows.
/// </summary>
public sealed class WcmCredentialProvider : ICredentialProvider
{
    public CredentialScheme Scheme => CredentialScheme.Wcm;

    public Task<string> ResolveAsync(CredentialReference reference, CancellationToken ct)
    {
        if (reference.Scheme != CredentialScheme.Wcm)
        {
            throw new ArgumentException("not a wcm reference", nameof(reference));
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new CredentialResolutionException("Windows Credential Manager is only available on Windows");
        }

        var credential = CredentialManager.ReadCredential(reference.Primary)
            ?? throw new CredentialResolutionException("Windows Credential Manager has no generic credential for the referenced target");
        return Task.FromResult(credential.Password ?? "");
    }
}
