using System.Text.Json.Serialization;

namespace BelriNo.Models;

/// <summary>
/// Hardware identification the agent reports at enrollment time (and on
/// re-enroll). The server uses these fields for asset-management views and
/// capacity planning, not for any auth decision.
///
/// Most fields may be null: WMI can leave string properties empty, and a
/// fresh VM can return an empty BIOS vendor.
/// </summary>
public sealed record HardwareSnapshot(
    DateTimeOffset CollectedAt,
    CpuSpec   Cpu,
    RamSpec   Ram,
    GpuSpec[] Gpus,
    VolumeInfo[] Disks,
    string?   BiosVendor,
    string?   BiosVersion,
    string?   SystemManufacturer,
    string?   SystemModel,
    string?   SerialNumber,
    string?   OsCaption,      // e.g. "Microsoft Windows 11 Pro"
    string?   OsVersion,
    int?      OsBuildNumber);

public sealed record CpuSpec(
    string? Vendor,           // "GenuineIntel" / "AuthenticAMD"
    string? Model,            // "Intel(R) Core(TM) i9-14900K"
    int     Cores,
    int     LogicalProcessors,
    int?    ClockMhz);

public sealed record RamSpec(
    long TotalBytes,
    int? SlotsUsed,
    int? SlotsTotal);

public sealed record GpuSpec(
    int    Index,
    string Name,              // "NVIDIA GeForce RTX 4090"
    string? Vendor,
    long?  VramBytes,
    string? DriverVersion);

public sealed record EnrollmentResponse(
    string         DeviceId,
    string         MachineCertPem,
    string         CaChainPem,
    string         AgentBearerToken,
    DateTimeOffset BearerExpires);
