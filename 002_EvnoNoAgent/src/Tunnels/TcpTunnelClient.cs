using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Tunnels;

/// <summary>
/// One side of TCP port tunnelling: the agent chosen as listener. Each configured rule
/// binds a local TCP port here; every connection to it becomes a stream that is dialled, by the
/// <see cref="TcpTunnelHost"/> on the other agent, at the rule's remote endpoint. Raw TCP only.
/// </summary>
/// <remarks>
/// Stream ids are local to this channel and picked by this side, so the host can keep no shared state and
/// frames need no routing. Closing one stream, or the whole channel, never takes anything else down.
/// </remarks>
public sealed class TcpTunnelClient : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConcurrentDictionary<uint, Stream> _streams = new();
    private readonly ConcurrentDictionary<int, Listener> _listeners = new();
    // Counters that several streams' tasks change at once are changed under this.
    private readonly Lock _counters = new();
    private uint _nextStreamId;

    public TcpTunnelClient(FrameChannel channel) => _channel = channel;

    /// <summary>Raised whenever a tunnel opens, closes, or has a connection count that changes the UI.</summary>
    public event Action? Changed;

    /// <summary>A snapshot of every configured tunnel, for the HUD.</summary>
    public IReadOnlyList<TunnelStatus> Tunnels
    {
        get
        {
            var all = new List<TunnelStatus>();
            // The list is a copy, so tunnels opened or closed later don't change a snapshot the
            // HUD already holds.
            all.AddRange(_listeners.Values.Select(listener => listener.Status));
            return all.AsReadOnly();
        }
    }

    /// <summary>Binds a rule's local port. The remote end is not contacted until the first stream needs it.</summary>
    /// <returns>An error string when the port can't be bound on this machine, otherwise null.</returns>
    public string? Open(TunnelDefinition definition)
    {
        // A port already tunnelled in this session is refused before any bind, so it gets its own
        // message instead of the in-use one.
        if (_listeners.ContainsKey(definition.LocalPort))
        {
            return "That local port is already tunnelled in this session.";
        }

        TcpListener socket;
        try
        {
            // Binding only to loopback means just processes on this machine can reach the tunnel
            // port.
            socket = new TcpListener(IPAddress.Loopback, definition.LocalPort);
            socket.Start();
        }
        catch (SocketException exception)
        {
            // Only the port-in-use case gets a friendlier message; any other socket error is
            // passed through as it stands.
            return exception.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"Port {definition.LocalPort} is in use on this machine."
                : exception.Message;
        }

        var entry = new Listener(socket, new TunnelStatus { Definition = definition });
        _listeners[definition.LocalPort] = entry;
        // The loop ends on its own when the lifetime is cancelled or Close stops the listener.
        _ = AcceptLoopAsync(entry, _lifetime.Token);
        Changed?.Invoke();
        return null;
    }

    public void Close(int localPort)
    {
        if (!_listeners.TryRemove(localPort, out var entry))
        {
            return;
        }

        entry.Socket.Stop();
        // Removing entries from a ConcurrentDictionary while enumerating it is allowed, so no copy
        // of the keys is needed.
        foreach (var (id, stream) in _streams)
        {
            if (stream.LocalPort == localPort)
            {
                // The peer is told, so the host also closes its socket to the target.
                CloseStream(id, notifyPeer: true);
            }
        }
        Changed?.Invoke();
    }

    private async Task AcceptLoopAsync(Listener entry, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            Socket accepted;
            try
            {
                accepted = await entry.Socket.AcceptSocketAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Stopping the listener makes the pending accept throw, which is how Close ends
                // this loop.
                break;
            }

            accepted.NoDelay = true;
            // Ids start at 1 and are shared by every listener on this channel, so the host never
            // sees the same id from two rules at once.
            var id = Interlocked.Increment(ref _nextStreamId);
            var stream = new Stream(id, accepted, entry.Status.Definition.LocalPort, entry.Status);
            // The stream is registered before Open is sent, so an Accepted, Error or Close that
            // comes back at once finds it.
            _streams[id] = stream;
            // Only this listener's accept loop changes TotalConnections, so it is not taken under
            // the lock.
            entry.Status.TotalConnections++;
            lock (_counters) entry.Status.ActiveConnections++;
            Changed?.Invoke();

            try
            {
                // The host is told where this connection wants to go, then it flows both ways without
                // anyone parsing it.
                var target = $"{entry.Status.Definition.RemoteHost}:{entry.Status.Definition.RemotePort}";
                await SendAsync(TunnelFrame.Encode(TunnelOpcode.Open, id, target), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // The peer is not told, because the channel just failed to send.
                CloseStream(id, notifyPeer: false);
                break;
            }
        }
    }

    /// <summary>Applies one tunnel frame from the other side. Stale stream ids are normal, not errors.</summary>
    public void HandleFrame(ReadOnlyMemory<byte> payload)
    {
        if (TunnelFrame.Decode(payload) is not { } frame) return;
        switch (frame.Opcode)
        {
            // Reading from the local socket starts only once the host has connected, so early
            // bytes wait in the socket's receive buffer instead of being sent to a stream that may
            // still fail.
            case TunnelOpcode.Accepted when _streams.TryGetValue(frame.StreamId, out var stream):
                _ = PumpAsync(stream, _lifetime.Token);
                break;
            case TunnelOpcode.Error:
                if (_streams.TryGetValue(frame.StreamId, out var failing))
                {
                    failing.Status.Error = frame.Text;
                    // Surface it in the HUD so the user can see why the stream failed.
                    Changed?.Invoke();
                }
                // No Close goes back: the host either never registered the stream or has already
                // dropped it.
                CloseStream(frame.StreamId, notifyPeer: false);
                break;
            case TunnelOpcode.Data when _streams.TryGetValue(frame.StreamId, out var stream):
                stream.Status.BytesIn += frame.Payload.Length;
                _ = WriteAsync(stream, frame.Payload);
                break;
            case TunnelOpcode.Close:
                CloseStream(frame.StreamId, notifyPeer: false);
                break;
        }
    }

    private async Task PumpAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Each Data frame carries at most 32768 bytes, one receive's worth.
        var buffer = new byte[32768];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var received = await stream.Socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, cancellationToken)
                    .ConfigureAwait(false);
                // A zero-byte receive means the local side shut down; the whole stream is closed,
                // not half of it.
                if (received <= 0) break;
                lock (_counters) stream.Status.BytesOut += received;
                await SendAsync(TunnelFrame.Encode(TunnelOpcode.Data, stream.Id, buffer.AsSpan(0, received)), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException or IOException or InvalidOperationException)
        {
            // The peer went away; the stream is closed below and nothing else is affected.
        }
        CloseStream(stream.Id, notifyPeer: true);
    }

    private async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> payload)
    {
        try
        {
            await stream.Socket.SendAsync(payload, SocketFlags.None, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException or OperationCanceledException)
        {
            CloseStream(stream.Id, notifyPeer: true);
        }
    }

    private void CloseStream(uint id, bool notifyPeer)
    {
        // TryRemove makes closing idempotent. The pump, a failed write and a Close frame can race,
        // and only the first one closes the socket and notifies the peer.
        if (!_streams.TryRemove(id, out var stream))
        {
            return;
        }

        // Math.Max keeps the count from going below zero.
        lock (_counters) stream.Status.ActiveConnections = Math.Max(0, stream.Status.ActiveConnections - 1);
        Changed?.Invoke();

        try { stream.Socket.Close(); } catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }

        if (notifyPeer)
        {
            _ = SendQuietlyAsync(TunnelFrame.Encode(TunnelOpcode.Close, id, ReadOnlySpan<byte>.Empty));
        }
    }

    // FlushHint: tunnelled traffic is often interactive, so every frame asks to be sent without delay.
    private ValueTask SendAsync(byte[] frame, CancellationToken cancellationToken) =>
        _channel.SendAsync(ChannelId.TcpTunnel, frame, flushHint: true, cancellationToken: cancellationToken);

    private async Task SendQuietlyAsync(byte[] frame)
    {
        try
        {
            await SendAsync(frame, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        {
            // The channel is gone; the peer's stream is collateral, not ours to report.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the accept loops and pumps before their sockets are closed
        // underneath them.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        foreach (var port in _listeners.Keys)
        {
            Close(port);
        }
        // Disposed only after every listener is closed, since Close still reads nothing from it
        // but the loops held its token.
        _lifetime.Dispose();
    }

    private sealed record Listener(TcpListener Socket, TunnelStatus Status);
    private sealed record Stream(uint Id, Socket Socket, int LocalPort, TunnelStatus Status);
}

/// <summary>
/// The dialling side: opens the configured endpoint on behalf of the peer, and carries
/// bytes between it and the tunnel channel. Stateless apart from the sockets it owns -- the ids it is told
/// about come solely from the client, which is what keeps the two sides from ever disagreeing.
/// </summary>
public sealed class TcpTunnelHost : IAsyncDisposable
{
    private readonly FrameChannel _channel;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConcurrentDictionary<uint, Socket> _streams = new();

    public TcpTunnelHost(FrameChannel channel) => _channel = channel;

    /// <summary>Whether this agent will honour tunnel requests at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>Notified with the target of each opened tunnel, for the host HUD.</summary>
    public event Action<string>? Opened;

    /// <summary>Applies one tunnel frame from the client. Frames for unknown streams are ignored.</summary>
    public void HandleFrame(ReadOnlyMemory<byte> payload)
    {
        if (TunnelFrame.Decode(payload) is not { } frame) return;
        switch (frame.Opcode)
        {
            case TunnelOpcode.Open:
                _ = OpenAsync(frame.StreamId, frame.Text, _lifetime.Token);
                break;
            case TunnelOpcode.Data when _streams.TryGetValue(frame.StreamId, out var stream):
                _ = WriteAsync(frame.StreamId, stream, frame.Payload);
                break;
            case TunnelOpcode.Close:
                CloseStream(frame.StreamId, notifyPeer: false);
                break;
        }
    }

    private async Task OpenAsync(uint id, string target, CancellationToken cancellationToken)
    {
        // Any failure below, except cancellation, goes back to the client as an Error frame; on
        // shutdown nothing is sent.
        try
        {
            // The check sits inside the try, so a disabled agent answers with an Error frame
            // rather than leaving the client's stream waiting.
            if (!Enabled)
            {
                throw new InvalidOperationException("The agent has TCP tunnelling disabled.");
            }
            if (!TunnelFrame.TryParseEndpoint(target, out var host, out var port))
            {
                throw new InvalidOperationException("The requested target is not a valid host:port.");
            }

            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            // Registered before connecting, so a Close that arrives while the connect is under way closes it.
            _streams[id] = socket;
            try
            {
                // A dual-mode IPv6 socket also reaches IPv4 targets as mapped addresses, so one socket and one
                // connect call cover both families.
                socket.DualMode = true;
                await socket.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Unregistered first, so a late Close or Data for this id finds nothing to touch.
                _streams.TryRemove(id, out _);
                socket.Close();
                // Rethrowing lets the outer catch report the connect failure to the client.
                throw;
            }

            socket.NoDelay = true;
            // Accepted is sent before the pump starts, so it always reaches the client ahead of
            // any Data from the target.
            await _channel.SendAsync(ChannelId.TcpTunnel, TunnelFrame.Encode(TunnelOpcode.Accepted, id, ReadOnlySpan<byte>.Empty), flushHint: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            _ = PumpAsync(id, socket, cancellationToken);
            Opened?.Invoke(target);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Refusals are useful to the user, so they travel back rather than dying quietly here.
            _ = SendQuietlyAsync(TunnelFrame.Encode(TunnelOpcode.Error, id, exception.Message));
        }
    }

    private async Task PumpAsync(uint id, Socket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[32768];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), SocketFlags.None, cancellationToken).ConfigureAwait(false);
                if (received <= 0) break;
                // FlushHint: see the client's sends on the same channel.
                await _channel.SendAsync(ChannelId.TcpTunnel, TunnelFrame.Encode(TunnelOpcode.Data, id, buffer.AsSpan(0, received)),
                    flushHint: true, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException or IOException or InvalidOperationException)
        {
            // The target or the tunnel went away; the stream is torn down below either way.
        }
        CloseStream(id, notifyPeer: true);
    }

    private async Task WriteAsync(uint id, Socket socket, ReadOnlyMemory<byte> payload)
    {
        try
        {
            await socket.SendAsync(payload, SocketFlags.None, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // The client is told so it closes its local connection too.
            CloseStream(id, notifyPeer: true);
        }
    }

    private void CloseStream(uint id, bool notifyPeer)
    {
        if (!_streams.TryRemove(id, out var socket))
        {
            return;
        }

        try { socket.Close(); } catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }

        if (notifyPeer)
        {
            _ = SendQuietlyAsync(TunnelFrame.Encode(TunnelOpcode.Close, id, ReadOnlySpan<byte>.Empty));
        }
    }

    // A wound-down tunnel channel is routine here, not an error to surface.
    private async Task SendQuietlyAsync(byte[] frame)
    {
        try
        {
            await _channel.SendAsync(ChannelId.TcpTunnel, frame, flushHint: true, cancellationToken: _lifetime.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        foreach (var id in _streams.Keys)
        {
            // The peer is not told on dispose; its side is torn down with its own channel.
            CloseStream(id, notifyPeer: false);
        }
        _lifetime.Dispose();
    }
}
