/*
 * Immutable positional records holding device data: command results, network addresses, volumes,
 * services and remote-access checks. They carry no behavior beyond the value equality,
 * with-expressions and deconstruction that C# records provide.
 */
using System;

namespace BelriNo.Models;

public sealed record CommandResult(
    string CommandId,
    string DeviceId,
    int ExitCode,
    string Stdout,
    string Stderr,
    DateTimeOffset CompletedAt,
    string Status);

public sealed record IpAddressInfo(
    string Interface,
    string Ipv4,
    string Ipv6,
    string Mac,
    string Kind);

/// <summary>
/// Byte counts use long because int caps near 2.1 billion, below typical disk sizes.
/// </summary>
public sealed record VolumeInfo(
    string Letter,
    string Label,
    string FileSystem,
    long TotalBytes,
    long FreeBytes,
    string Kind,
    bool IsSystem);

public sealed record ServiceInfo(
    string Name,
    string DisplayName,
    string Status,
    string StartType,
    bool IsCritical);

public sealed record AccessCapabilities(
    bool Admin,
    bool Ssh,
    bool PsRemoting,
    DateTimeOffset CheckedAt);
