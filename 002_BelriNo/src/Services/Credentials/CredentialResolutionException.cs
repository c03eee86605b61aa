namespace BelriNo.Services.Credentials;

/// <summary>
/// The one type a caller catches when a reference can't be resolved: a miss, an unreachable
/// service, a non-2xx answer, a timeout or an empty value.
/// </summary>
public sealed class CredentialResolutionException : Exception
{
    public CredentialResolutionException(string message) : base(message) { }

    public CredentialResolutionException(string message, Exception inner) : base(message, inner) { }
}
