using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// An X25519 ephemeral key pair used for a single handshake, discarded once the session starts.
/// </summary>
public sealed class EphemeralKeyPair
{
    private readonly X25519PrivateKeyParameters _privateKey;

    private EphemeralKeyPair(X25519PrivateKeyParameters privateKey)
    {
        _privateKey = privateKey;
        // The public key is encoded once at construction, so every reader gets the same bytes to
        // send.
        PublicKey = privateKey.GeneratePublicKey().GetEncoded();
    }

    public byte[] PublicKey { get; }

    public static EphemeralKeyPair Generate()
    {
        // The trailing 0 is the offset into the random array; X25519 applies its own clamping to
        // these bytes.
        var privateKey = new X25519PrivateKeyParameters(SecureRandomBytes(new SecureRandom(), X25519PrivateKeyParameters.KeySize), 0);
        return new EphemeralKeyPair(privateKey);
    }

    /// <summary>
    /// Performs X25519 agreement with the peer's public key and returns the shared secret.
    /// </summary>
    public byte[] Agree(ReadOnlySpan<byte> peerPublicKey)
    {
        // BouncyCastle would fail on a wrong-length key in a less clear way, so the size is
        // checked here to give a plain argument error.
        if (peerPublicKey.Length != X25519PublicKeyParameters.KeySize)
        {
            throw new ArgumentException($"An X25519 public key is {X25519PublicKeyParameters.KeySize} bytes.", nameof(peerPublicKey));
        }

        var agreement = new X25519Agreement();
        agreement.Init(_privateKey);

        var sharedSecret = new byte[agreement.AgreementSize];
        // The shared secret is returned raw; callers must pass it through a KDF, as
        // SessionCrypto.Derive does, before using it as a key.
        agreement.CalculateAgreement(new X25519PublicKeyParameters(peerPublicKey.ToArray(), 0), sharedSecret, 0);
        return sharedSecret;
    }

    private static byte[] SecureRandomBytes(SecureRandom random, int length)
    {
        var bytes = new byte[length];
        random.NextBytes(bytes);
        return bytes;
    }
}
