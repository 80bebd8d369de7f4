namespace EvnoNo.Protocol.Rendezvous;

/// <summary>
/// A machine on the local network that announced itself. <see cref="Address"/> is filled in by
/// the receiver from the datagram's source, so an announcement leaves it empty.
/// </summary>
public sealed record DiscoveredPeer
{
    public required string NumericId { get; init; }
    public required string MachineName { get; init; }
    public required string Platform { get; init; }
    public required string Fingerprint { get; init; }
    public required string Address { get; init; }
    /// <summary>The port its direct-connection listener accepts on.</summary>
    public int Port { get; init; }
}
