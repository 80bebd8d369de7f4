/*
 * Immutable record for one TURN server entry, holding both username/password and shared-secret
 * credentials, with Enabled defaulting to true.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record TurnServerSettings
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public bool HasPassword { get; init; }

    public string SharedSecret { get; init; } = string.Empty;

    public bool HasSharedSecret { get; init; }

    /// <summary>
    /// Set separately from HasSharedSecret; the record does not check that they agree.
    /// </summary>
    public bool UseSharedSecret { get; init; }

    public bool Enabled { get; init; } = true;
}
