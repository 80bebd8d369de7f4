/*
 * Runs the viewer and host halves of the handshake over one FrameChannel, each signing its own
 * hello, checking the peer's signature, then deriving SessionCrypto from the ephemeral agreement
 * plus both nonces. The viewer sends ViewerHello and waits for HostHello. The host reads
 * ViewerHello, checks version, signature and ticket, then answers. Every message passes through
 * SendControlAsync and ReceiveControlAsync. A host refusal goes out as a ProtocolError before the
 * host throws, and the viewer's receive turns that error into an exception carrying the host's
 * message. Crypto is attached to the channel only after both hellos have crossed.
 */
using System.Security.Cryptography;
using EvnoNo.Agent.Encoding;
using EvnoNo.Protocol;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Agent.Session;

/// <summary>
/// Outcome of the handshake from the viewer's side.
/// </summary>
public sealed record ViewerHandshakeResult(
    SessionCrypto Crypto,
    string HostDisplayName,
    string HostPlatform,
    string HostFingerprint,
    AuthChallenge Challenge,
    byte[] ViewerEphemeralKey,
    byte[] HostEphemeralKey);

/// <summary>
/// Outcome of the handshake from the host's side.
/// </summary>
public sealed record HostHandshakeResult(
    SessionCrypto Crypto,
    ViewerHello Hello,
    string ViewerFingerprint,
    byte[] ViewerEphemeralKey,
    byte[] HostEphemeralKey);

/// <summary>
/// The two sides of the authenticated key exchange that runs on control channel 0
/// before any payload flows.
/// </summary>
/// <remarks>
/// Both sides sign the transcript <i>after</i> all four public values are on the wire,
/// so neither identity key can choose what it signs before seeing the peer's. A man in
/// the middle who swaps an ephemeral key breaks one of the two signatures; if they swap
/// identity keys too, the fingerprint compare against the server's NOC kills it.
/// </remarks>
public static class SessionHandshake
{
    /// <summary>
    /// Both sides draw a fresh 32-byte random nonce per handshake, and both nonces feed
    /// SessionCrypto.Derive.
    /// </summary>
    private const int NonceSize = 32;

    public static async Task<ViewerHandshakeResult> PerformAsViewerAsync(
        FrameChannel channel, DeviceIdentity identity, string displayName,
        string? accountEmail, string sessionTicket, byte[]? expectedHostKey,
        CancellationToken cancellationToken)
    {
        var ephemeral = EphemeralKeyPair.Generate();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);

        // The viewer's transcript covers its version, identity key, ephemeral key, nonce and
        // display name. The host rebuilds the same transcript from the hello fields to verify the
        // signature.
        var transcript = HandshakeTranscript.ForViewerHello(
            ProtocolVersion.Current, identity.PublicKey, ephemeral.PublicKey, nonce, displayName);

        var hello = new ViewerHello
        {
            IdentityKey = Convert.ToBase64String(identity.PublicKey),
            EphemeralKey = Convert.ToBase64String(ephemeral.PublicKey),
            Nonce = Convert.ToBase64String(nonce),
            DisplayName = displayName,
            AccountEmail = accountEmail,
            SessionTicket = sessionTicket,
            Signature = Convert.ToBase64String(identity.Sign(transcript)),
            VideoCodecs = FrameDecoder.SupportedCodecs,
        };
        await SendControlAsync(channel, hello, cancellationToken).ConfigureAwait(false);

        // If the host refuses instead, it sends a ProtocolError, which ReceiveControlAsync
        // rethrows here with the host's message.
        var hostHello = await ReceiveControlAsync<HostHello>(channel, cancellationToken).ConfigureAwait(false);

        // The version is checked before any key parsing, so a mismatched peer gets a readable
        // error rather than a signature failure.
        if (hostHello.ProtocolVersion != ProtocolVersion.Current)
            throw new InvalidOperationException(
                $"The remote machine speaks protocol v{hostHello.ProtocolVersion}, this one speaks v{ProtocolVersion.Current}. Update both ends.");

        var hostIdentity = Convert.FromBase64String(hostHello.IdentityKey);
        var hostEphemeral = Convert.FromBase64String(hostHello.EphemeralKey);
        var hostNonce = Convert.FromBase64String(hostHello.Nonce);

        // A null expectedHostKey skips the key pin entirely. Otherwise the host's raw identity key
        // must match it byte for byte.
        if (expectedHostKey is not null && !hostIdentity.AsSpan().SequenceEqual(expectedHostKey))
            throw new InvalidOperationException(
                "The machine that answered is not the one you asked for. Its identity key does not match what the server holds for that device.");

        // The host's transcript includes this viewer's ephemeral key. A signature made for a
        // different viewer's exchange therefore does not verify here.
        var hostTranscript = HandshakeTranscript.ForHostHello(
            hostHello.ProtocolVersion, hostIdentity, hostEphemeral, hostNonce,
            ephemeral.PublicKey, hostHello.DisplayName, hostHello.Platform);

        var hostSig = DeviceIdentity.FromPublicKey(hostIdentity);
        if (!hostSig.Verify(hostTranscript, Convert.FromBase64String(hostHello.Signature)))
            throw new InvalidOperationException("The remote machine's identity signature is not valid. The connection may be intercepted.");

        // Both sides pass the viewer nonce first and the host nonce second, and only the
        // SessionRole differs. Swapping that order on one side would derive mismatched keys.
        var crypto = SessionCrypto.Derive(
            ephemeral.Agree(hostEphemeral), nonce, hostNonce, SessionRole.Viewer);
        // Crypto is set before the AuthChallenge is read, so the challenge arrives through the
        // derived session crypto.
        channel.Crypto = crypto;

        var challenge = await ReceiveControlAsync<AuthChallenge>(channel, cancellationToken).ConfigureAwait(false);

        // The fingerprint is computed from the verified host identity key, not taken from any
        // field the host sent.
        return new ViewerHandshakeResult(
            crypto, hostHello.DisplayName, hostHello.Platform,
            Fingerprint.ForPublicKey(hostIdentity), challenge,
            ephemeral.PublicKey, hostEphemeral);
    }

    /// <param name="verifyTicket">
    /// Called with the viewer's hello so the caller can check the session ticket against
    /// whatever it is permitted to hold. Throwing or returning false refuses the peer.
    /// </param>
    public static async Task<HostHandshakeResult> PerformAsHostAsync(
        FrameChannel channel, DeviceIdentity identity, string displayName, string platform,
        Func<ViewerHello, bool> verifyTicket, CancellationToken cancellationToken)
    {
        var hello = await ReceiveControlAsync<ViewerHello>(channel, cancellationToken).ConfigureAwait(false);

        // The ProtocolError is sent before throwing, so the viewer learns why it was refused
        // instead of just seeing the link drop.
        if (hello.ProtocolVersion != ProtocolVersion.Current)
        {
            await SendControlAsync(channel, new ProtocolError
            {
                Code = "protocol-version",
                Message = $"This machine speaks protocol v{ProtocolVersion.Current}, you sent v{hello.ProtocolVersion}.",
            }, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException($"Rejected a v{hello.ProtocolVersion} peer.");
        }

        var viewerIdentity = Convert.FromBase64String(hello.IdentityKey);
        var viewerEphemeral = Convert.FromBase64String(hello.EphemeralKey);
        var viewerNonce = Convert.FromBase64String(hello.Nonce);

        var viewerTranscript = HandshakeTranscript.ForViewerHello(
            hello.ProtocolVersion, viewerIdentity, viewerEphemeral, viewerNonce, hello.DisplayName);

        // The signature is verified before verifyTicket runs, so the ticket callback only ever
        // sees a hello whose identity key has signed it.
        var viewerSig = DeviceIdentity.FromPublicKey(viewerIdentity);
        if (!viewerSig.Verify(viewerTranscript, Convert.FromBase64String(hello.Signature)))
        {
            await SendControlAsync(channel, new ProtocolError
            {
                Code = "bad-signature",
                Message = "Your identity signature did not verify.",
            }, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("A peer presented an identity signature that did not verify.");
        }

        // If verifyTicket throws, the exception propagates directly and no ProtocolError is sent.
        // Only a false return produces the not-authorised reply.
        if (!verifyTicket(hello))
        {
            await SendControlAsync(channel, new ProtocolError
            {
                Code = "not-authorised",
                Message = "This machine did not receive an authorisation for your connection.",
            }, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("A peer connected without a valid session authorisation.");
        }

        var ephemeral = EphemeralKeyPair.Generate();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);

        // The host signs over the viewer's ephemeral key along with its own values. The viewer
        // checks exactly this binding when it verifies.
        var hostTranscript = HandshakeTranscript.ForHostHello(
            ProtocolVersion.Current, identity.PublicKey, ephemeral.PublicKey, nonce,
            viewerEphemeral, displayName, platform);

        // HostHello goes out before channel.Crypto is assigned, so it uses the channel's previous
        // settings, just as the viewer reads it.
        await SendControlAsync(channel, new HostHello
        {
            IdentityKey = Convert.ToBase64String(identity.PublicKey),
            EphemeralKey = Convert.ToBase64String(ephemeral.PublicKey),
            Nonce = Convert.ToBase64String(nonce),
            DisplayName = displayName,
            Platform = platform,
            Signature = Convert.ToBase64String(identity.Sign(hostTranscript)),
        }, cancellationToken).ConfigureAwait(false);

        var crypto = SessionCrypto.Derive(
            ephemeral.Agree(viewerEphemeral), viewerNonce, nonce, SessionRole.Host);
        // Every frame after this point, starting with whatever the caller sends next, uses the
        // session crypto.
        channel.Crypto = crypto;

        return new HostHandshakeResult(crypto, hello,
            Fingerprint.ForPublicKey(viewerIdentity), viewerEphemeral, ephemeral.PublicKey);
    }

    /// <summary>
    /// The message is serialized as the base ControlMessage type. This is the same type
    /// ReceiveControlAsync deserializes to before switching on the concrete class.
    /// </summary>
    public static ValueTask SendControlAsync<T>(FrameChannel channel, T message, CancellationToken cancellationToken)
        where T : ControlMessage
        => channel.SendAsync(ChannelId.Control, EvnoNoJson.SerializeToUtf8<ControlMessage>(message), cancellationToken: cancellationToken);

    public static async Task<T> ReceiveControlAsync<T>(FrameChannel channel, CancellationToken cancellationToken)
        where T : ControlMessage
    {
        // A null frame means the connection closed. It is reported as an IOException, which
        // callers can tell apart from a protocol rejection.
        var frame = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("The connection closed during the handshake.");

        try
        {
            // A frame on any other channel during the handshake is rejected outright rather than
            // skipped.
            if (frame.Channel != ChannelId.Control)
                throw new InvalidOperationException($"Expected the control channel, got {frame.Channel}.");

            // The payload is read before the finally disposes the frame, and the frame is disposed
            // even when parsing throws.
            // An error the other side sends instead is its reason for ending the handshake, and is
            // thrown with its own message.
            return EvnoNoJson.Deserialize<ControlMessage>(frame.Payload, () => $"a {typeof(T).Name}") switch
            {
                T expected => expected,
                ProtocolError error => throw new InvalidOperationException(error.Message),
                var other => throw new System.Text.Json.JsonException($"Expected a {typeof(T).Name}, got a {other.GetType().Name}."),
            };
        }
        finally
        {
            // The frame is disposed on every path, including when the channel check or the parsing
            // throws.
            frame.Dispose();
        }
    }
}
