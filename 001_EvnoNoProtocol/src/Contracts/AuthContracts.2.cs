using System;

namespace EvnoNo.Protocol.Contracts;

/// <summary>
/// Request to exchange a refresh token for new tokens.
/// </summary>
public sealed record RefreshRequest
{
    /// <summary>
    /// The required modifier makes every object initializer set this property, and System.Text.Json
    /// rejects a payload that omits it, so a request without a token fails during deserialization
    /// instead of reaching the handler. Required only checks that the property is present: an empty
    /// string still passes and must be handled by whatever validates the token.
    /// </summary>
    public required string RefreshToken { get; init; }
}

/// <summary>
/// The authenticated account behind an access token.
/// </summary>
public sealed record AccountProfile
{
    /// <summary>User id.</summary>
    public required string Id { get; init; }

    /// <summary>User email.</summary>
    public required string Email { get; init; }

    /// <summary>User name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>User image URL, if any.</summary>
    public string? AvatarUrl { get; init; }

    /// <summary>Organization id.</summary>
    public required string OrganizationId { get; init; }

    /// <summary>Organization name.</summary>
    public required string OrganizationName { get; init; }

    /// <summary>Organization-member role.</summary>
    public required string Role { get; init; }

    /// <summary>Whether two-factor authentication is enabled.</summary>
    public bool TwoFactorEnabled { get; init; }

    /// <summary>Account creation time.</summary>
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// A device's hardware, network and session inventory.
/// </summary>
public sealed record DeviceInventory
{
    /// <summary>OS description.</summary>
    public string OsDescription { get; init; } = "";

    /// <summary>OS architecture.</summary>
    public string OsArchitecture { get; init; } = "";

    /// <summary>CPU name.</summary>
    public string CpuName { get; init; } = "";

    /// <summary>CPU core count.</summary>
    public int CpuCores { get; init; }

    /// <summary>Total physical memory, bytes.</summary>
    public long TotalMemoryBytes { get; init; }

    /// <summary>Local IP addresses.</summary>
    public string[] IpAddresses { get; init; } = Array.Empty<string>();

    /// <summary>Local MAC addresses.</summary>
    public string[] MacAddresses { get; init; } = Array.Empty<string>();

    /// <summary>Public (WAN) IP address.</summary>
    public string PublicIpAddress { get; init; } = "";

    /// <summary>Logged-in user.</summary>
    public string LoggedInUser { get; init; } = "";

    /// <summary>
    /// Volumes present on the device, each with its total and free space.
    /// </summary>
    public DiskInfo[] Disks { get; init; } = Array.Empty<DiskInfo>();

    /// <summary>Uptime, seconds.</summary>
    public long UptimeSeconds { get; init; }

    /// <summary>Machine model.</summary>
    public string Model { get; init; } = "";

    /// <summary>Machine manufacturer.</summary>
    public string Manufacturer { get; init; } = "";

    /// <summary>Collection time, UTC.</summary>
    public DateTimeOffset CollectedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>One disk volume's usage.</summary>
public sealed record DiskInfo
{
    /// <summary>Volume root path, for example <c>C:\</c>.</summary>
    public required string Name { get; init; }

    /// <summary>Volume file-system format name, for example <c>NTFS</c>.</summary>
    public string? FileSystem { get; init; }

    /// <summary>Total volume size, bytes.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Free space, bytes.</summary>
    public long FreeBytes { get; init; }
}

/// <summary>
/// Request to register a device with the portal.
/// </summary>
public sealed record RegisterDeviceRequest
{
    /// <summary>Device identity public key.</summary>
    public required string IdentityKey { get; init; }

    /// <summary>Challenge echoed back to the portal, if any.</summary>
    public string? Challenge { get; init; }

    /// <summary>Signature over the request, if any.</summary>
    public string? Signature { get; init; }

    /// <summary>Device name.</summary>
    public required string MachineName { get; init; }

    /// <summary>Platform name.</summary>
    public required string Platform { get; init; }

    /// <summary>OS version.</summary>
    public required string OsVersion { get; init; }

    /// <summary>Application version.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Hash of the unattended-access password, if any.</summary>
    public string? UnattendedPasswordHash { get; init; }

    /// <summary>Device inventory, if collected.</summary>
    public DeviceInventory? Inventory { get; init; }
}
