/*
 * Immutable server-wide configuration record whose defaults turn on registration, anonymous
 * access, peer-to-peer and relay, with nested relay-node and TURN server entries held in arrays.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record ServerSettings
{
    public string ServerName { get; init; } = "EvnoNo Server";

    public bool RegistrationOpen { get; init; } = true;

    public string PublicBaseUrl { get; init; } = string.Empty;

    public string RelayBaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// Collection expressions default every array here to empty rather than null, unless a caller
    /// assigns null.
    /// </summary>
    public string[] StunServers { get; init; } = [];

    public bool AllowAnonymousAccess { get; init; } = true;

    public bool AllowPeerToPeer { get; init; } = true;

    public bool RelayEnabled { get; init; } = true;

    public int RetentionDays { get; init; } = 180;

    public string[] AllowedOrigins { get; init; } = [];

    public bool SessionLimitEnabled { get; init; } = false;

    public int SessionMinutes { get; init; } = 180;

    public int AnonymousSessionMinutes { get; init; } = 60;

    public bool NewUsersJoinMainWorkspace { get; init; } = false;

    public string MainWorkspaceId { get; init; } = string.Empty;

    public bool UseLocalRelay { get; init; } = true;

    /// <summary>
    /// Record equality compares arrays by reference, so two instances with equal contents in
    /// separate arrays are not equal.
    /// </summary>
    public RelayNodeSettings[] RelayNodes { get; init; } = [];

    public TurnServerSettings[] TurnServers { get; init; } = [];
}
