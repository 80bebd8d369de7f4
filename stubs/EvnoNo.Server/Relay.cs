// Stand-in for the EvnoNo server, which is not part of this repository: its WebSocket relay.
// Host and viewer each open relayUrl + "?role=host|viewer&ticket=<session ticket>"; the relay
// checks the ticket is the one issued for that session, pairs the two sockets and copies their
// messages unchanged both ways (the FrameChannel byte stream rides on them with no extra framing).
// When one side closes, the other is closed; a socket left alone is closed after 120 s.

using System.Net.WebSockets;

namespace EvnoNo.Server;

public static class Relay
{
    private static readonly TimeSpan LoneSocketTimeout = TimeSpan.FromSeconds(120);

    public static async Task HandleAsync(
        HttpContext context, string sessionId, string? role, string? ticket, ServerStore store, IHostApplicationLifetime lifetime)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        BrokeredSession? session;
        lock (store.Gate)
        {
            session = store.Sessions.GetValueOrDefault(sessionId);
        }

        if (session is null || ticket != session.Ticket || role is not ("host" or "viewer"))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var (mine, theirs) = role == "host" ? (session.RelayHost, session.RelayViewer) : (session.RelayViewer, session.RelayHost);
        if (mine.Task.IsCompleted)
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var me = new RelaySide(socket);
        if (!mine.TrySetResult(me))
        {
            await me.CloseAsync(WebSocketCloseStatus.PolicyViolation, "This side of the session is already connected.");
            return;
        }

        // A server shutting down cuts every relayed session.
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
        RelaySide peer;
        try
        {
            peer = await theirs.Task.WaitAsync(LoneSocketTimeout, ended.Token);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            await me.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "The other side did not connect.");
            return;
        }

        // Each side's request copies what its own socket receives to the other.
        var copied = await CopyAsync(me, peer, ended.Token);
        lock (store.Gate)
        {
            session.BytesTransferred += copied;
            if (role == "viewer")
            {
                session.EndedAt ??= DateTimeOffset.UtcNow;
                session.EndReason ??= "The connection through the relay closed.";
            }
        }

        // The other side was sent a close too; it gets a few seconds to answer before it is cut off.
        for (var wait = 0; wait < 100 && peer.Socket.State is WebSocketState.Open or WebSocketState.CloseSent; wait++)
        {
            await Task.Delay(50, CancellationToken.None);
        }
        if (peer.Socket.State != WebSocketState.Closed)
        {
            peer.Socket.Abort();
        }
    }

    /// <summary>
    /// Copies messages from one side to the other until a close or a failure; returns the bytes
    /// copied. A close is answered at once and passed on to the other side.
    /// </summary>
    private static async Task<long> CopyAsync(RelaySide from, RelaySide to, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        try
        {
            while (true)
            {
                var result = await from.Socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    var status = result.CloseStatus ?? WebSocketCloseStatus.NormalClosure;
                    await from.CloseAsync(status, result.CloseStatusDescription);
                    await to.CloseAsync(status, result.CloseStatusDescription);
                    return total;
                }

                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage);
                total += result.Count;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // One side dropped without a close: the other is closed too, after what was already passed on.
            from.Socket.Abort();
            await to.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "The other side dropped.");
            return total;
        }
    }
}

/// <summary>One side's socket; the two copies can both send on it (data, and a close), one at a time.</summary>
public sealed class RelaySide(WebSocket socket)
{
    private readonly SemaphoreSlim _sending = new(1, 1);

    public WebSocket Socket { get; } = socket;

    public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage)
    {
        await _sending.WaitAsync();
        try
        {
            // A side already sent a close takes no more: what the other side still sends is dropped,
            // rather than failing the copy and cutting that other side off.
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await Socket.SendAsync(data, type, endOfMessage, CancellationToken.None);
            }
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>Sends this side a close, unless it has already been sent one.</summary>
    public async Task CloseAsync(WebSocketCloseStatus status, string? description)
    {
        await _sending.WaitAsync();
        try
        {
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await Socket.CloseOutputAsync(status, description, CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
            // This side dropped without a close of its own: there is no one left to tell.
        }
        finally
        {
            _sending.Release();
        }
    }
}
