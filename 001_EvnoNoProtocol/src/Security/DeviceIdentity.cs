using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// A device's long-term Ed25519 identity. It only signs: session secrets come from the
/// ephemeral X25519 pair. An instance made from a public key alone can verify but not sign.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly Ed25519PrivateKeyParameters? _privateKey;
    private readonly Ed25519PublicKeyParameters _publicKey;

    private DeviceIdentity(Ed25519PrivateKeyParameters? privateKey, Ed25519PublicKeyParameters publicKey)
    {
        _privateKey = privateKey;
        _publicKey = publicKey;
        PublicKey = publicKey.GetEncoded();
        // The property hides the static class of the same name, hence the qualified call.
        Fingerprint = Security.Fingerprint.ForPublicKey(PublicKey);
        NumericId = DeriveNumericId(PublicKey);
    }

    /// <summary>The 32-byte Ed25519 public key.</summary>
    public byte[] PublicKey { get; }

    /// <summary>See <see cref="Security.Fingerprint.ForPublicKey"/>.</summary>
    public string Fingerprint { get; }

    /// <summary>
    /// A nine-digit id derived from the key, used until a server assigns one.
    /// </summary>
    public string NumericId { get; }

    public static DeviceIdentity Generate()
    {
        var privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        return new DeviceIdentity(privateKey, privateKey.GeneratePublicKey());
    }

    /// <summary>Restores an identity from the 32-byte seed <see cref="ExportPrivateKey"/> returned.</summary>
    public static DeviceIdentity FromPrivateKey(byte[] privateKey)
    {
        if (privateKey.Length != Ed25519PrivateKeyParameters.KeySize)
            throw new ArgumentException($"An Ed25519 private key is {Ed25519PrivateKeyParameters.KeySize} bytes.", nameof(privateKey));
        var key = new Ed25519PrivateKeyParameters(privateKey, 0);
        return new DeviceIdentity(key, key.GeneratePublicKey());
    }

    /// <summary>A verify-only identity for a peer's key.</summary>
    public static DeviceIdentity FromPublicKey(byte[] publicKey)
    {
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
            throw new ArgumentException($"An Ed25519 public key is {Ed25519PublicKeyParameters.KeySize} bytes.", nameof(publicKey));
        return new DeviceIdentity(null, new Ed25519PublicKeyParameters(publicKey, 0));
    }

    public byte[] ExportPrivateKey()
        => _privateKey?.GetEncoded() ?? throw new InvalidOperationException("This identity holds only a public key.");

    /// <summary>Signs <paramref name="data"/>, returning the 64-byte signature.</summary>
    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        if (_privateKey is null)
            throw new InvalidOperationException("This identity holds only a public key and cannot sign.");

        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(data);
        return signer.GenerateSignature();
    }

    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, _publicKey);
        verifier.BlockUpdate(data);
        return verifier.VerifySignature(signature.ToArray());
    }

    /// <summary>
    /// Proves possession of the private key to the server: a fresh random challenge and this
    /// key's signature over its bytes, both base64.
    /// </summary>
    public (string Challenge, string Signature) ProveKey()
    {
        var challenge = RandomNumberGenerator.GetBytes(32);
        return (Convert.ToBase64String(challenge), Convert.ToBase64String(Sign(challenge)));
    }

    private static string DeriveNumericId(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);
        // 100000000–999999999, so the id always has nine digits.
        var value = BinaryPrimitives.ReadUInt64LittleEndian(hash) % 900_000_000UL + 100_000_000UL;
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
