/*
 * Keeps one SignalR connection to the control plane, turns each hub message into a C# event, and
 * sends outgoing calls back over the same connection. The constructor builds the connection with a
 * never-ending retry policy and registers every handler before anything starts. StartAsync
 * connects and starts a single 10-second heartbeat, and KeepTrying runs a backoff loop for a
 * connection that never came up or was closed. Outgoing calls go through InvokeAsync, which drops
 * them while the link is not connected. The _lifetime token ends the heartbeat and reconnect
 * loops, and _blockedReason sets how long the reconnect loop first waits.
 */
using Microsoft.AspNetCore.SignalR.Client;
using EvnoNo.Protocol.Contracts;

namespace EvnoNo.Agent.Client;

/// <summary>
/// The signaling channel to the control plane: presence, announcements, remote-support
/// offers, forced disconnects, and the WebRTC signaling relay.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private readonly HubConnection _connection;

    public SignalingClient(string baseUrl, string deviceId, Func<string?> accessTokenProvider)
    {
        // Trimming the trailing slash means a base of "base/" yields
        // "base/hubs/signaling?deviceId=…", and escaping keeps characters such as '&' or spaces in
        // the device id from breaking the query.
        var url = baseUrl.TrimEnd('/') + "/hubs/signaling?deviceId=" + Uri.EscapeDataString(deviceId);

        // The synchronous provider is wrapped in a completed task, so SignalR reads a fresh token
        // each time it asks for one instead of reusing one captured here.
        _connection = new HubConnectionBuilder()
            .WithUrl(url, options => options.AccessTokenProvider = () => Task.FromResult<string?>(accessTokenProvider()))
            .WithAutomaticReconnect(new ForeverRetryPolicy())
            .Build();
        // If no message arrives from the server for 60 seconds, the connection is treated as lost
        // and goes into reconnecting.
        _connection.ServerTimeout = TimeSpan.FromSeconds(60);

        // Handlers are registered before any start, so no message that arrives right after
        // connecting is lost.
        RegisterHandlers();
    }

    public HubConnectionState State => _connection.State;

    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    public event Action<IncomingSessionOffer>? IncomingSession;
    public event Action<SessionInvitationNotice>? SessionInvited;
    public event Action<Announcement>? AnnouncementReceived;
    public event Action? AnnouncementWithdrawn;
    public event Action<string, string>? ReleasePublished;
    public event Action<string, string>? SessionCancelled;
    public event Action<string, IceCandidate[]>? PeerCandidates;
    public event Action<string, bool, string, IceCandidate[]>? SessionAnswered;
    public event Action? ConfigurationChanged;
    public event Action<string>? ForcedDisconnect;
    public event Action<string>? AccessBlocked;
    public event Action? AccessRestored;
    public event Action<HubConnectionState>? StateChanged;

    /// <summary>
    /// Written by the hub handlers and read by the reconnect loop on another thread, hence
    /// volatile; non-null means the server blocked this agent, which only lengthens the reconnect
    /// loop's first wait.
    /// </summary>
    private volatile string? _blockedReason;

    private void RegisterHandlers()
    {
        // A hub message that has no subscriber is dropped, because each handler raises its event
        // through a null-conditional invoke.
        _connection.On<IncomingSessionOffer>("IncomingSession", offer => IncomingSession?.Invoke(offer));
        _connection.On<string, string>("SessionCancelled", (id, reason) => SessionCancelled?.Invoke(id, reason));
        _connection.On<string, IceCandidate[]>("PeerCandidates", (id, candidates) => PeerCandidates?.Invoke(id, candidates));
        _connection.On<string, bool, string, IceCandidate[]>("SessionAnswered", (id, accepted, reason, candidates) => SessionAnswered?.Invoke(id, accepted, reason, candidates));
        _connection.On("ConfigurationChanged", () => ConfigurationChanged?.Invoke());
        _connection.On<SessionInvitationNotice>("SessionInvitation", notice => SessionInvited?.Invoke(notice));
        _connection.On<Announcement>("Announcement", announcement => AnnouncementReceived?.Invoke(announcement));
        _connection.On("AnnouncementWithdrawn", () => AnnouncementWithdrawn?.Invoke());
        _connection.On<string, string>("ReleasePublished", (channel, version) => ReleasePublished?.Invoke(channel, version));
        _connection.On<string>("ForceDisconnect", reason => ForcedDisconnect?.Invoke(reason));
        _connection.On<string>("AccessBlocked", reason =>
        {
            // Stored before the event is raised, so a reconnect loop started after the block
            // begins at 60 seconds rather than 2.
            _blockedReason = reason;
            AccessBlocked?.Invoke(reason);
        });
        _connection.On("AccessRestored", () =>
        {
            _blockedReason = null;
            AccessRestored?.Invoke();
        });

        // These fire during the retry policy's automatic reconnects and are passed on as
        // StateChanged with the matching state.
        _connection.Reconnecting += _ =>
        {
            StateChanged?.Invoke(HubConnectionState.Reconnecting);
            return Task.CompletedTask;
        };
        _connection.Reconnected += _ =>
        {
            StateChanged?.Invoke(HubConnectionState.Connected);
            return Task.CompletedTask;
        };
        _connection.Closed += _ =>
        {
            StateChanged?.Invoke(HubConnectionState.Disconnected);
            // KeepTrying keeps a running reconnect loop, so only one runs, and replaces one that
            // has finished, which lets a later close start a new one.
            KeepTrying();
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Cancelled by StopAsync and DisposeAsync; its token is shared by the heartbeat and the
    /// reconnect loop so both end together.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _heartbeat;
    private Task? _reconnect;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
        StateChanged?.Invoke(_connection.State);
        // The ??= keeps a single heartbeat loop across a repeated StartAsync and the reconnect
        // loop's own start.
        _heartbeat ??= HeartbeatAsync(_lifetime.Token);
    }

    /// <summary>
    /// Starts reconnecting in the background without blocking boot. Automatic reconnect
    /// only covers a connection that was once established, so a first-connection failure
    /// is retried here. Idempotent: the closed handler re-arms it.
    /// </summary>
    public void KeepTrying()
    {
        // The loop clears the field once connected; one that finished without clearing it (the
        // link was already up) is replaced.
        if (_reconnect is null || _reconnect.IsCompleted)
        {
            _reconnect = ReconnectAsync(_lifetime.Token);
        }
    }

    /// <summary>
    /// Retries the connection until it holds. A policy-blocked agent starts on a
    /// longer interval.
    /// </summary>
    private async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        // An unblocked agent starts at 2 seconds and a blocked one at 60, which is already the
        // cap.
        var delay = _blockedReason is null ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(60);
        while (!cancellationToken.IsCancellationRequested)
        {
            // Checked first, so a link that automatic reconnect or StartAsync already restored
            // ends the loop and clears the field.
            if (_connection.State == HubConnectionState.Connected)
            {
                _reconnect = null;
                return;
            }
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                // StartAsync is only called from Disconnected, because the connection rejects a
                // start while connecting or reconnecting; in those states the loop just waits
                // again.
                if (_connection.State == HubConnectionState.Disconnected)
                {
                    await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
                    StateChanged?.Invoke(_connection.State);
                    _heartbeat ??= HeartbeatAsync(_lifetime.Token);
                    // A successful start clears the block, so the next reconnect loop starts at 2
                    // seconds.
                    _blockedReason = null;
                    _reconnect = null;
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop without clearing the field, and KeepTrying replaces
                // the completed task anyway.
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.IO.IOException or InvalidOperationException or System.Net.WebSockets.WebSocketException or TimeoutException)
            {
                // Still unreachable; back off and keep trying rather than failing boot.
            }
            // From 2 seconds the waits run 2, 3.2, 5.12, 8.19, 13.1, 20.97, 33.55, 53.69 and then
            // 60 seconds from there on.
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 1.6, 60));
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling first means the KeepTrying that the Closed handler calls starts a loop that
        // exits at once, and the heartbeat stops instead of ticking against a closed link.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _connection.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like every outgoing call, this returns without error when the link is down, so callers
    /// cannot tell whether the server received it.
    /// </summary>
    public Task ReportCandidatesAsync(IceCandidate[] candidates, CancellationToken cancellationToken = default) =>
        InvokeAsync("ReportCandidates", cancellationToken, candidates);

    public Task AnswerSessionAsync(string sessionId, bool accepted, string? reason, IceCandidate[] hostCandidates, CancellationToken cancellationToken = default) =>
        InvokeAsync("AnswerSession", cancellationToken, sessionId, accepted, reason, hostCandidates);

    public Task ForwardCandidatesAsync(string sessionId, IceCandidate[] candidates, CancellationToken cancellationToken = default) =>
        InvokeAsync("ForwardCandidates", cancellationToken, sessionId, candidates);

    public Task ReportSessionStatsAsync(string sessionId, long bytes, int fileTransfers, string transport, CancellationToken cancellationToken = default) =>
        InvokeAsync("ReportSessionStats", cancellationToken, sessionId, bytes, fileTransfers, transport);

    public Task EndSessionAsync(string sessionId, string reason, CancellationToken cancellationToken = default) =>
        InvokeAsync("EndSession", cancellationToken, sessionId, reason);

    private async Task InvokeAsync(string method, CancellationToken cancellationToken, params object?[] arguments)
    {
        // Calls made while reconnecting are dropped, not queued, and have to be sent again by the
        // caller.
        if (_connection.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            // InvokeCoreAsync waits for the server's completion, so a server-side error arrives
            // here as a HubException and is swallowed.
            await _connection.InvokeCoreAsync(method, arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.AspNetCore.SignalR.HubException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // A failed invocation is not a reason to take the agent down; the next heartbeat
            // or the reconnect path will recover the channel.
        }
    }

    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        // The first tick comes 10 seconds after the start, and a heartbeat missed while
        // disconnected is skipped, not sent later.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                await InvokeAsync("Heartbeat", cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loops are cancelled before the connection is disposed, and the token source is
        // disposed only after both.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}

/// <summary>
/// Reconnects on a fixed, capped schedule and never gives up, so the agent waits out
/// a control-plane outage and recovers on its own once the link is back.
/// </summary>
internal sealed class ForeverRetryPolicy : IRetryPolicy
{
    /// <summary>
    /// The first retry is immediate, then come 2, 5, 10 and 20 seconds, then 60 seconds every time;
    /// because the policy never returns null, automatic reconnect never stops on its own.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext context) => context.PreviousRetryCount switch
    {
        0 => TimeSpan.Zero,
        1 => TimeSpan.FromSeconds(2),
        2 => TimeSpan.FromSeconds(5),
        3 => TimeSpan.FromSeconds(10),
        4 => TimeSpan.FromSeconds(20),
        _ => TimeSpan.FromSeconds(60)
    };
}
