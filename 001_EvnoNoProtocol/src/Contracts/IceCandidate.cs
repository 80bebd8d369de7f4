/*
 * Immutable record of one candidate endpoint; Priority defaults to zero when omitted.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record IceCandidate
{
    public required string Type { get; init; }

    public required string Address { get; init; }

    public required int Port { get; init; }

    public int Priority { get; init; }
}
