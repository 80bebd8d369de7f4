using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace EvnoNo.Protocol.Rendezvous;

/// <summary>
/// Finds other machines on the local network: each running instance sends its
/// <see cref="SelfAnnouncement"/> as a UDP datagram every few seconds and listens for the others'.
/// A peer not heard from for three intervals is dropped.
/// </summary>
/// <remarks>
/// Datagram: the magic <c>"EvnoNo/v1/lan\n"</c> followed by the announcement as JSON. Anything
/// else arriving on the port is ignored.
/// </remarks>
public sealed class LanDiscovery : IAsyncDisposable
{
    public const int DefaultPort = 47801;

    private static ReadOnlySpan<byte> Magic => "EvnoNo/v1/lan\n"u8;

    private readonly ConcurrentDictionary<string, (DiscoveredPeer Peer, DateTime LastSeen)> _peers = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _lifetime = new();
    private UdpClient? _socket;
    private Task? _receiveLoop;
    private Task? _announceLoop;

    /// <summary>Where this instance listens: every interface on <see cref="DefaultPort"/>.</summary>
    private static readonly IPEndPoint ListenEndpoint = new(IPAddress.Any, DefaultPort);

    /// <summary>Where announcements go; the local broadcast address on <see cref="DefaultPort"/> unless set (from <c>AgentSettings.LanDiscoveryAddress</c>).</summary>
    public IPEndPoint AnnounceEndpoint { get; set; } = new(IPAddress.Broadcast, DefaultPort);

    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(5);

    public bool IsRunning { get; private set; }

    /// <summary>What this machine announces; nothing is sent while it is null.</summary>
    public DiscoveredPeer? SelfAnnouncement { get; set; }

    public IReadOnlyCollection<DiscoveredPeer> Peers => _peers.Values.Select(p => p.Peer).ToList();

    public event Action<DiscoveredPeer>? PeerFound;
    public event Action<DiscoveredPeer>? PeerLost;

    /// <summary>Binds the port and starts announcing and listening; false if the port can't be had.</summary>
    public bool TryStart()
    {
        if (IsRunning) return true;

        var socket = new UdpClient(ListenEndpoint.AddressFamily);
        try
        {
            // Several instances on one machine may share the port.
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Client.Bind(ListenEndpoint);
        }
        catch (SocketException)
        {
            socket.Dispose();
            return false;
        }

        _socket = socket;
        IsRunning = true;
        _receiveLoop = ReceiveLoopAsync(socket, _lifetime.Token);
        _announceLoop = AnnounceLoopAsync(socket, _lifetime.Token);
        return true;
    }

    private async Task AnnounceLoopAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(AnnounceInterval);
        do
        {
            if (SelfAnnouncement is { } self)
            {
                var json = EvnoNoJson.SerializeToUtf8(self);
                var datagram = new byte[Magic.Length + json.Length];
                Magic.CopyTo(datagram);
                json.CopyTo(datagram, Magic.Length);
                try
                {
                    await socket.SendAsync(datagram, AnnounceEndpoint, cancellationToken).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                    // No route for now (e.g. no network); the next tick tries again.
                }
            }

            var stale = DateTime.UtcNow - AnnounceInterval * 3;
            foreach (var (key, entry) in _peers)
            {
                if (entry.LastSeen < stale && _peers.TryRemove(key, out var removed))
                    PeerLost?.Invoke(removed.Peer);
            }
        }
        while (await WaitAsync(timer, cancellationToken).ConfigureAwait(false));
    }

    private async Task ReceiveLoopAsync(UdpClient socket, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // e.g. an ICMP "port unreachable" reported back for an earlier send.
                continue;
            }

            if (!result.Buffer.AsSpan().StartsWith(Magic))
                continue;

            DiscoveredPeer? announced;
            try
            {
                announced = EvnoNoJson.Deserialize<DiscoveredPeer>(result.Buffer.AsSpan(Magic.Length));
            }
            catch (JsonException)
            {
                continue;
            }
            if (announced is null || string.IsNullOrEmpty(announced.Fingerprint))
                continue;

            var peer = announced with { Address = result.RemoteEndPoint.Address.ToString() };
            var isNew = true;
            _peers.AddOrUpdate(peer.Fingerprint, (peer, DateTime.UtcNow), (_, _) =>
            {
                isNew = false;
                return (peer, DateTime.UtcNow);
            });
            if (isNew)
                PeerFound?.Invoke(peer);
        }
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try { return await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        if (_lifetime.IsCancellationRequested) return;
        await _lifetime.CancelAsync().ConfigureAwait(false);
        _socket?.Dispose();
        foreach (var loop in new[] { _receiveLoop, _announceLoop })
        {
            if (loop is not null)
            {
                try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }
        IsRunning = false;
        _lifetime.Dispose();
    }
}
