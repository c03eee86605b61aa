namespace BelriNo.Services.Credentials
{
    // Kinds of credential reference a provider can resolve.
    public enum CredentialScheme
    {
        Gsm,
        Cfkv,
        Wcm,
        VaultRepo
    }
}
