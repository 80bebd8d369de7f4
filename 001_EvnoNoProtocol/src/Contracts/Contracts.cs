/*
 * Declares immutable data contracts as records with init-only properties. Members marked required
 * must be set in the object initializer, while the others fall back to their defaults.
 */
using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Contracts;

public sealed record TurnCredential
{
    public required string Host { get; init; }
    /// <summary>
    /// Defaults to 3478 when the initializer omits it.
    /// </summary>
    public int Port { get; init; } = 3478;
    public required string Username { get; init; }
    public required string Password { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed record RelayNodeStats
{
    public int ActiveSessions { get; init; }
    public long BytesRelayed { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Version { get; init; } = string.Empty;
}

public sealed record PagedResult<T>
{
    public required IReadOnlyList<T> Items { get; init; }
    public required int Total { get; init; }
    public required int Page { get; init; }
    public required int PageSize { get; init; }
}

public sealed record ServerInfo
{
    public required string ServerName { get; init; }
    public required string Version { get; init; }
    public required ushort ProtocolVersion { get; init; }
    public bool RegistrationOpen { get; init; }
    /// <summary>
    /// Starts as an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public string[] StunServers { get; init; } = Array.Empty<string>();
    public bool RelayAvailable { get; init; }
    public required string TicketPublicKey { get; init; }
}

public sealed record CreateInvitationRequest
{
    /// <summary>
    /// Every member here is nullable, so a request with none of them set is still valid.
    /// </summary>
    public string? Email { get; init; }
    public string? Message { get; init; }
    public string? Role { get; init; }
    public int? ExpiresInDays { get; init; }
}
