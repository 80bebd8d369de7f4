/*
 * Carries one viewer's remote-support offer as an immutable record, which SignalingClient gets
 * from the hub's IncomingSession message and passes unchanged to its IncomingSession subscribers.
 */
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.Agent.Client;

/// <summary>A remote-support session offered to this device by a viewer.</summary>
public sealed record IncomingSessionOffer
{
    public required string SessionId { get; init; }

    public required string ViewerDeviceId { get; init; }

    public required string ViewerIdentityKey { get; init; }

    public required string ViewerDeviceName { get; init; }

    public required string ViewerUserName { get; init; }

    /// <summary>
    /// Candidates and addresses default to empty arrays rather than null, so an offer built without
    /// them can still be enumerated.
    /// </summary>
    public IceCandidate[] ViewerCandidates { get; init; } = Array.Empty<IceCandidate>();

    public string[] ViewerAddresses { get; init; } = Array.Empty<string>();

    public required string RelayUrl { get; init; }

    public string SessionTicket { get; init; } = string.Empty;

    public bool UnattendedAllowed { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}
