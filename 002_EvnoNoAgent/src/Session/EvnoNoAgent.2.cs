using System.Collections.Concurrent;
using System.Net.Sockets;
using EvnoNo.Agent.Client;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Contracts;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Session;

public sealed partial class EvnoNoAgent
{
    /// <summary>How long an offered session's ticket is remembered for a viewer that has yet to arrive.</summary>
    private static readonly TimeSpan OfferLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The sessions the server offered this machine, by the ticket the viewer will present, so a
    /// viewer arriving on any path can be matched to its session.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string SessionId, DateTimeOffset At)> _offers = new();

    /// <summary>
    /// The devices this machine invited into a session, by identity key: what each invitation
    /// named, and until when.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SessionPermissions Permissions, DateTimeOffset ExpiresAt)> _invited = new();

    /// <summary>
    /// Invites a device into a session. Until the invitation expires, that device is let in with the
    /// permissions it names, without a password or the local user's consent.
    /// </summary>
    public async Task<SessionInvitationResponse> InviteAsync(SessionInvitationRequest request, CancellationToken cancellationToken = default)
    {
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(request.ExpiresInSeconds);
        var response = await Api.InviteAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.Success && response.TargetIdentityKey is { } invited)
        {
            var named = request.Permissions;
            _invited[invited] = (new SessionPermissions
            {
                ControlInput = named.ControlKeyboardAndMouse,
                TransferFiles = named.TransferFiles,
                ShareClipboard = named.ShareClipboard,
                CaptureAudio = named.ShareAudio,
                RecordSession = named.RecordSession,
            }, expiresAt);
        }

        return response;
    }

    /// <summary>What an invitation still in force grants this viewer, or null.</summary>
    private SessionPermissions? InvitedGrant(ViewerHello hello) =>
        _invited.TryGetValue(hello.IdentityKey, out var invited) && invited.ExpiresAt > DateTimeOffset.UtcNow ? invited.Permissions : null;

    /// <summary>
    /// Registers this machine under the signed-in account and comes online: signalling, policy, and
    /// hosting when it starts on launch.
    /// </summary>
    /// <returns>Null on success, otherwise the reason this machine could not enrol.</returns>
    private async Task<string?> EnrolAndConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            Device = await Api.RegisterDeviceAsync(DeviceRegistration(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or SessionExpiredException or System.Text.Json.JsonException)
        {
            return ex.Message;
        }

        if (Device is null)
        {
            return "The server did not register this device.";
        }

        IsAnonymous = false;
        ApplyBlockState(Device.IsBlocked, Device.BlockedReason ?? "Bu cihaz yönetici tarafından engellendi.");

        // An anonymous connection from before signing in gives way to the account's own.
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
            _signaling = null;
        }

        await StartSignalingAsync(cancellationToken).ConfigureAwait(false);

        if (_settings.StartHostOnLaunch)
        {
            await StartHostingAsync(cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>Remembers an offered session's ticket until its viewer arrives.</summary>
    private void RememberOffer(IncomingSessionOffer offer)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var stale in _offers.Where(o => now - o.Value.At > OfferLifetime))
        {
            _offers.TryRemove(stale.Key, out _);
        }

        if (!string.IsNullOrEmpty(offer.SessionTicket))
        {
            _offers[offer.SessionTicket] = (offer.SessionId, now);
        }
    }

    /// <summary>
    /// One incoming viewer, on whichever path it came: the handshake, then what it may do — a grant
    /// carried over from an elevation restart or a dropped link, an invitation this machine sent,
    /// the unattended or the session password, or the saved interactive-access choice and the local
    /// user's consent, always within what this machine allows — then the session until it ends.
    /// </summary>
    private async Task RunHostSessionAsync(Stream stream, CancellationToken cancellationToken)
    {
        var channel = new FrameChannel(stream, true);
        HostSession? session = null;
        try
        {
            var handshake = await SessionHandshake.PerformAsHostAsync(
                channel, _identity, _settings.ResolveDisplayName(), HostSession.DescribePlatform(),
                AuthorisesViewer, cancellationToken).ConfigureAwait(false);

            _offers.TryRemove(handshake.Hello.SessionTicket ?? string.Empty, out var offer);
            session = new HostSession(channel, handshake, _settings, offer.SessionId)
            {
                RemoteAddress = (stream as NetworkStream)?.Socket.RemoteEndPoint?.ToString(),
            };

            // A device this machine invited, or a viewer it holds a carried grant for, is asked for no
            // password. The grant is taken here, so it is used once.
            var fingerprint = handshake.ViewerFingerprint;
            var carried = ElevationHandoff.TryConsume(fingerprint) ?? ResumeGrants.TryConsume(fingerprint);
            var proof = await session.ChallengeAsync(
                SessionPasswordHash, carried is null && InvitedGrant(handshake.Hello) is null, cancellationToken).ConfigureAwait(false);
            var (granted, refusal) = await GrantAsync(session, handshake, proof, carried, cancellationToken).ConfigureAwait(false);
            if (granted is null)
            {
                await session.RefuseAsync(refusal, cancellationToken).ConfigureAwait(false);
                return;
            }

            await session.AcceptAsync(CapToSettings(granted), cancellationToken).ConfigureAwait(false);

            session.ElevationRequested += RequestElevationRestart;
            session.SwitchSidesRequested += RequestSwitchSides;
            session.TunnelOpened += RecordTunnelOpened;
            _hostSessions[session.SessionId] = session;
            HostSessionStarted?.Invoke(session);

            var reason = "The session ended.";
            try
            {
                reason = await session.RunAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _hostSessions.TryRemove(session.SessionId, out _);
                HostSessionEnded?.Invoke(session, reason);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException
                                       or System.Text.Json.JsonException or FormatException or ArgumentException
                                       or System.Security.Cryptography.CryptographicException
                                       or System.Net.WebSockets.WebSocketException)
        {
            // The viewer left, failed the handshake, or the link dropped.
        }
        finally
        {
            if (session is not null)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                await channel.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>What the viewer may do, or null with the reason it is turned away.</summary>
    private async Task<(SessionPermissions? Granted, string Refusal)> GrantAsync(
        HostSession session, HostHandshakeResult handshake, HostSession.ViewerProof proof, SessionPermissions? carried,
        CancellationToken cancellationToken)
    {
        if (BlockedReason is { } blocked)
        {
            return (null, blocked);
        }

        if (proof == HostSession.ViewerProof.Wrong)
        {
            return (null, "The password was not accepted.");
        }

        var fingerprint = handshake.ViewerFingerprint;
        if (carried is not null)
        {
            return (carried, string.Empty);
        }

        if (InvitedGrant(handshake.Hello) is { } invited)
        {
            return (invited, string.Empty);
        }

        switch (proof)
        {
            case HostSession.ViewerProof.UnattendedPassword:
                return (_settings.UnattendedPermissions, string.Empty);
            case HostSession.ViewerProof.SessionPassword:
                // Whoever was told the one-time password connects without waiting for approval.
                return (new SessionPermissions(), string.Empty);
        }

        switch (ResolveInteractiveAccess())
        {
            case InteractiveAccessDecision.Allow:
                return (new SessionPermissions(), string.Empty);
            case InteractiveAccessDecision.Reject:
                return (null, "This machine does not accept connection requests.");
        }

        if (ConsentPrompt is null)
        {
            return (null, "Nobody at this machine can accept the connection.");
        }

        var connection = new IncomingConnection(
            session.ViewerName, fingerprint, handshake.Hello.AccountEmail, session.RemoteAddress,
            CapToSettings(new SessionPermissions()));
        // A viewer that goes while the person here is asked dismisses the prompt.
        using var asking = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.WatchWhileAsking());
        var consent = await ConsentPromptAsync(connection, asking.Token).ConfigureAwait(false);
        return (consent, "The person at the remote machine declined.");
    }
}
