namespace BelriNo.Models;

/// <summary>
/// At-rest identity blob. device_id is the primary key on GalvitecOps's side;
/// bearerToken is short-lived.
/// </summary>
public sealed record Identity(
    string         DeviceId,
    string         BearerToken,
    DateTimeOffset BearerExpires,
    string         ServerUrl);
