namespace BelriNo.Models;

/// <summary>
/// First contact — agent → /api/agent/enroll. Typically anonymous, authenticated only
/// by the productKey embedded in the request body.
///
/// OsFriendly is the human-readable Windows product line
/// (e.g. "Windows 11 Pro (24H2 / Build 26100)") — falls back to null on Windows
/// Server SKUs without a friendly-name mapping, in which case the agent's
/// OsInfo.GetFriendlyOs hands off to GalvitecOps-side parsing.
/// </summary>
public sealed record EnrollmentRequest(
    string Hostname,
    string Os,
    string AgentVersion,
    string MachineCertCsrPem,
    string ProductKey,
    string? OsFriendly = null);
