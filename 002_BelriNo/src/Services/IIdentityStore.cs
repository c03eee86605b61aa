namespace BelriNo.Services;

/// <summary>
/// Read/write the local enrolled cert + identity blob.
/// </summary>
public interface IIdentityStore
{
    string IdentityPath { get; }
    /// <summary>
    /// Nullable result: callers must handle a missing identity.
    /// </summary>
    Models.Identity? Load();
    void Save(Models.Identity identity);
}
