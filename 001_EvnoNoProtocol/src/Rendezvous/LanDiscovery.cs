namespace EvnoNo.Protocol.Rendezvous;

public sealed record DiscoveredPeer
{
    public required string NumericId { get; init; }
    public required string MachineName { get; init; }
    public required string Platform { get; init; }
    public required string Fingerprint { get; init; }
    public required string Address { get; init; }
    public int Port { get; init; }
}

public sealed class LanDiscovery : IAsyncDisposable
{
    public bool IsRunning { get; private set; }
    public DiscoveredPeer? SelfAnnouncement { get; set; }
    public IReadOnlyCollection<DiscoveredPeer> Peers => [];
    public event Action<DiscoveredPeer>? PeerFound;
    public event Action<DiscoveredPeer>? PeerLost;
    public bool TryStart() => false;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
