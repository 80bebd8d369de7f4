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
        if (!mine.TrySetResult(socket))
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "This side of the session is already connected.", CancellationToken.None);
            return;
        }

        // A server shutting down cuts every relayed session.
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
        WebSocket peer;
        try
        {
            peer = await theirs.Task.WaitAsync(LoneSocketTimeout, ended.Token);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            if (socket.State == WebSocketState.Open)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "The other side did not connect.", CancellationToken.None);
            }
            return;
        }

        // Each side's request copies what its own socket receives to the peer; both stay open
        // until the close has gone through in both directions.
        var copied = await CopyAsync(socket, peer, ended.Token);
        lock (store.Gate)
        {
            session.BytesTransferred += copied;
            if (role == "viewer")
            {
                session.EndedAt ??= DateTimeOffset.UtcNow;
                session.EndReason ??= "The connection through the relay closed.";
            }
        }

        // Wait until the peer's own copy has ended too, so the close handshake completes before
        // this request (and so its socket) goes away.
        while (peer.State is WebSocketState.Open or WebSocketState.CloseSent && socket.State != WebSocketState.Aborted
               && !ended.IsCancellationRequested)
        {
            await Task.Delay(50, CancellationToken.None);
        }
    }

    /// <summary>Copies messages from one socket to the other until a close or a failure; returns the bytes copied.</summary>
    private static async Task<long> CopyAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        try
        {
            while (true)
            {
                var result = await from.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (to.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    {
                        await to.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                            result.CloseStatusDescription, CancellationToken.None);
                    }
                    return total;
                }

                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                total += result.Count;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // One side dropped without a close: the other is cut off too.
            from.Abort();
            to.Abort();
            return total;
        }
    }
}
