using System.Security.Cryptography;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Protocol;

/// <summary>
/// Checks handshake signing, key agreement and password proofs as the viewer and host each use
/// them.
/// </summary>
public sealed class SecurityTests
{
    [Fact]
    public void Both_roles_derive_the_same_keys_from_the_handshake()
    {
        var viewerIdentity = DeviceIdentity.Generate();
        var viewerEphemeral = EphemeralKeyPair.Generate();
        var hostEphemeral = EphemeralKeyPair.Generate();
        // Each side contributes a 32-byte nonce. Both nonces feed the key derivation on both
        // sides.
        var viewerNonce = RandomNumberGenerator.GetBytes(32);
        var hostNonce = RandomNumberGenerator.GetBytes(32);

        // The viewer signs its transcript; the host rebuilds it from the received fields and verifies.
        var signed = HandshakeTranscript.ForViewerHello(1, viewerIdentity.PublicKey, viewerEphemeral.PublicKey, viewerNonce, "viewer");
        var signature = viewerIdentity.Sign(signed);
        // This is built separately from the same fields. Verification passes only because the
        // transcript is built the same way from the same inputs.
        var rebuilt = HandshakeTranscript.ForViewerHello(1, viewerIdentity.PublicKey, viewerEphemeral.PublicKey, viewerNonce, "viewer");
        Assert.True(DeviceIdentity.FromPublicKey(viewerIdentity.PublicKey).Verify(rebuilt, signature));

        // Both sides pass the nonces in the same order, viewer's first. Only the role differs, and
        // it decides which way each key seals.
        using var viewer = SessionCrypto.Derive(viewerEphemeral.Agree(hostEphemeral.PublicKey), viewerNonce, hostNonce, SessionRole.Viewer);
        using var host = SessionCrypto.Derive(hostEphemeral.Agree(viewerEphemeral.PublicKey), viewerNonce, hostNonce, SessionRole.Host);

        Assert.Equal(viewer.SessionFingerprint, host.SessionFingerprint);
        // Seal returns the length actually used, so only that prefix of the buffer is handed to
        // Open.
        var length = viewer.Seal("to the host"u8, out var sealedBuffer);
        var opened = host.Open(sealedBuffer.AsSpan(0, length), out var openedBuffer);
        Assert.Equal("to the host"u8.ToArray(), openedBuffer.AsSpan(0, opened).ToArray());
    }

    [Fact]
    public void Password_proof_is_accepted_only_for_the_right_password()
    {
        // The host keeps only the key derived with this salt. A proof made with any other salt
        // cannot match it.
        var salt = PasswordHasher.GenerateSalt();
        var transcript = HandshakeTranscript.ForPasswordProof(
            RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32));
        var hostKey = PasswordHasher.DeriveKey("correct horse", salt);

        var right = PasswordHasher.ComputeProof(PasswordHasher.DeriveKey("correct horse", salt), transcript);
        var wrong = PasswordHasher.ComputeProof(PasswordHasher.DeriveKey("wrong horse", salt), transcript);

        Assert.True(PasswordHasher.VerifyProof(hostKey, transcript, right));
        Assert.False(PasswordHasher.VerifyProof(hostKey, transcript, wrong));
    }
}
