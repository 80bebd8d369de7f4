/*
 * Immutable records used as protocol contracts: a device's full description, a request to change a
 * device's settings, a device group that may point to a parent group by id, and a request to
 * connect a source device to a target.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record DeviceSummary
{
    public required string Id { get; init; }
    public required string NumericId { get; init; }
    public required string MachineName { get; init; }
    public string? Alias { get; init; }
    public required string Platform { get; init; }
    public required string IdentityKey { get; init; }
    public required string Fingerprint { get; init; }
    public bool IsOnline { get; init; }
    public bool UnattendedAccessEnabled { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
    public string? LastKnownAddress { get; init; }
    /// <summary>
    /// Defaults to an empty array when the initializer omits it.
    /// </summary>
    public string[] Tags { get; init; } = [];
    public string? GroupId { get; init; }
    public string? OsVersion { get; init; }
    public string? AppVersion { get; init; }
    public DeviceInventory? Inventory { get; init; }
    /// <summary>
    /// Nothing here ties BlockedReason or BlockedAt to this flag; they are separate optional
    /// values.
    /// </summary>
    public bool IsBlocked { get; init; }
    public string? BlockedReason { get; init; }
    public string? OwnerName { get; init; }
    public DateTimeOffset? BlockedAt { get; init; }
    public string? WorkspaceName { get; init; }
    public bool IsAnonymous { get; init; }
}

public sealed record UpdateDeviceRequest
{
    public string? Alias { get; init; }
    public string? GroupId { get; init; }
    /// <summary>
    /// Unlike DeviceSummary.Tags this is nullable, so an omitted value stays distinguishable from
    /// an empty array.
    /// </summary>
    public string[]? Tags { get; init; }
    public bool? UnattendedAccessEnabled { get; init; }
    public string? UnattendedPasswordHash { get; init; }
}

public sealed record DeviceGroup
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ParentId { get; init; }
    public int DeviceCount { get; init; }
}

public sealed record ConnectRequest
{
    /// <summary>
    /// Marked required, so an object initializer that omits it does not compile.
    /// </summary>
    public required string TargetDevice { get; init; }
    public required string SourceDeviceId { get; init; }
    public string? PublicAddress { get; init; }
}
