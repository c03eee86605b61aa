using System.Text.Json;

namespace BelriNo.Services;

/// <summary>identity.json in <see cref="PlatformPaths.IdentityDirectory"/> (or the folder given).</summary>
public sealed class IdentityStore(string? directory = null) : IIdentityStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public string IdentityPath { get; } = Path.Combine(directory ?? PlatformPaths.IdentityDirectory, "identity.json");

    /// <summary>The stored identity; null when the file is missing or unreadable.</summary>
    public Models.Identity? Load()
    {
        try
        {
            if (!File.Exists(IdentityPath)) return null;
            return JsonSerializer.Deserialize<Models.Identity>(File.ReadAllText(IdentityPath));
        }
        catch
        {
            return null;
        }
    }

    public void Save(Models.Identity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath)!);
        File.WriteAllText(IdentityPath, JsonSerializer.Serialize(identity, JsonOpts));
    }
}
