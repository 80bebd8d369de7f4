using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// Owns the per-connection AES-256-GCM keys, one per direction, plus the counter-based nonce
/// scheme and replay protection that keep two directions from ever sharing a nonce.
/// </summary>
/// <remarks>
/// Sealed payload layout: counter (8 bytes, little-endian) | ciphertext | tag (16 bytes).
/// The nonce itself is never sent -- both sides derive it as the 4-byte per-direction salt
/// followed by the counter.
/// </remarks>
public sealed class SessionCrypto : IDisposable
{
    private const int KeySize = 32;
    private const int SaltSize = 4;
    /// <summary>
    /// A 12-byte GCM nonce is the 4-byte direction salt followed by the 8-byte counter.
    /// </summary>
    private const int NonceSize = 12;
    private const int FingerprintMaterialSize = 16;

    private static ReadOnlySpan<byte> HkdfInfo => "EvnoNo/v1/session-keys"u8;

    private readonly AesGcm _sealer;
    private readonly AesGcm _opener;
    private readonly byte[] _txSalt;
    private readonly byte[] _rxSalt;
    private ulong _txCounter;
    private ulong _highestSeenRxCounter;
    private bool _anyReceived;

    private SessionCrypto(byte[] txKey, byte[] rxKey, byte[] txSalt, byte[] rxSalt, byte[] fingerprintMaterial)
    {
        // Separate AesGcm instances per direction keep both directions from using the same key and
        // nonce pair.
        _sealer = new AesGcm(txKey, AesGcm.TagByteSizes.MaxSize);
        _opener = new AesGcm(rxKey, AesGcm.TagByteSizes.MaxSize);
        _txSalt = txSalt;
        _rxSalt = rxSalt;

        // The fingerprint shows 3 groups of material derived alongside the keys, so both peers
        // show the same code only if they share the same secret.
        SessionFingerprint = Fingerprint.Format(fingerprintMaterial, 3);

        // AesGcm keeps its own copy of each key, so the caller's arrays can be wiped now.
        CryptographicOperations.ZeroMemory(txKey);
        CryptographicOperations.ZeroMemory(rxKey);
    }

    /// <summary>
    /// A short, human-comparable code both peers show so a user can verify there is no
    /// man-in-the-middle. Derived from the same HKDF output that keys the session, never
    /// from the password.
    /// </summary>
    public string SessionFingerprint { get; }

    public static SessionCrypto Derive(byte[] sharedSecret, ReadOnlySpan<byte> viewerNonce,
        ReadOnlySpan<byte> hostNonce, SessionRole role)
    {
        ArgumentNullException.ThrowIfNull(sharedSecret);

        // Ordered as viewer-then-host rather than keyed on the local role: both sides compute
        // this independently and must arrive at byte-identical material, so the order has to be
        // a property of the wire roles, not of which endpoint is running this code.
        Span<byte> salt = stackalloc byte[viewerNonce.Length + hostNonce.Length];
        viewerNonce.CopyTo(salt);
        hostNonce.CopyTo(salt[viewerNonce.Length..]);

        // Two keys plus both 4-byte salts plus the fingerprint material, all in one HKDF pass,
        // so the material is contiguous and a single zeroing at the end covers all of it.
        Span<byte> material = stackalloc byte[KeySize + KeySize + SaltSize + SaltSize + FingerprintMaterialSize];
        // HKDF is salted with both nonces, so a reused shared secret still gives new keys if
        // either nonce is new.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, material, salt, HkdfInfo);

        var viewerKey = material[..KeySize].ToArray();
        var hostKey = material[KeySize..(KeySize * 2)].ToArray();
        var viewerSalt = material[(KeySize * 2)..(KeySize * 2 + SaltSize)].ToArray();
        var hostSalt = material[(KeySize * 2 + SaltSize)..(KeySize * 2 + SaltSize * 2)].ToArray();
        var fingerprintMaterial = material[(KeySize * 2 + SaltSize * 2)..].ToArray();

        // The caller's shared secret is wiped here, so it cannot be used after Derive returns.
        CryptographicOperations.ZeroMemory(sharedSecret);
        CryptographicOperations.ZeroMemory(material);

        // Each side seals with its own role's key and opens with the peer's, so the viewer's tx
        // equals the host's rx.
        return role == SessionRole.Viewer
            ? new SessionCrypto(viewerKey, hostKey, viewerSalt, hostSalt, fingerprintMaterial)
            : new SessionCrypto(hostKey, viewerKey, hostSalt, viewerSalt, fingerprintMaterial);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> and writes the sealed wire form into a buffer rented
    /// from the shared pool, returning the number of bytes written. The caller owns the buffer
    /// and must return it via <see cref="ArrayPool{T}.Shared"/>.
    /// </summary>
    public int Seal(ReadOnlySpan<byte> plaintext, out byte[] buffer)
    {
        // Overhead is 8 + 16 bytes, so a 100-byte plaintext seals to 124 bytes; the rented buffer
        // may be larger.
        var totalSize = sizeof(ulong) + plaintext.Length + AesGcm.TagByteSizes.MaxSize;
        buffer = ArrayPool<byte>.Shared.Rent(totalSize);

        // The first counter sent is 1, and Interlocked gives concurrent sealers distinct counters,
        // so a nonce is never reused.
        var counter = Interlocked.Increment(ref _txCounter);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, counter);

        Span<byte> nonce = stackalloc byte[NonceSize];
        _txSalt.CopyTo(nonce);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[SaltSize..], counter);

        var ciphertext = buffer.AsSpan(sizeof(ulong), plaintext.Length);
        var tag = buffer.AsSpan(sizeof(ulong) + plaintext.Length, AesGcm.TagByteSizes.MaxSize);

        // AesGcm calls are serialized per instance, and the lock object is that instance.
        lock (_sealer)
        {
            _sealer.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        return totalSize;
    }

    /// <summary>
    /// Verifies and decrypts a sealed payload into a buffer rented from the shared pool,
    /// returning the number of plaintext bytes written. The caller owns the buffer and
    /// must return it via <see cref="ArrayPool{T}.Shared"/>.
    /// </summary>
    public int Open(ReadOnlySpan<byte> sealedPayload, out byte[] buffer)
    {
        var overhead = sizeof(ulong) + AesGcm.TagByteSizes.MaxSize;

        if (sealedPayload.Length < overhead)
        {
            throw new InvalidDataException("Sealed payload is shorter than the AEAD overhead.");
        }

        var counter = BinaryPrimitives.ReadUInt64LittleEndian(sealedPayload);

        // AES-GCM's tag only proves this is a payload from <em>a</em> legitimate sender of this
        // session -- not that it is the one just received, which makes a verbatim resend of an
        // old valid payload a replay. Counters from the peer travel in-session, so accepting
        // only strictly increasing ones rejects replays and out-of-order delivery alike without
        // any per-message state beyond a single number.
        if (_anyReceived && counter <= _highestSeenRxCounter)
        {
            throw new InvalidDataException($"Replayed or out-of-order frame counter {counter}.");
        }

        var ciphertextLength = sealedPayload.Length - overhead;
        // At least one byte is rented, so an empty plaintext still gives a real array to return to
        // the pool.
        buffer = ArrayPool<byte>.Shared.Rent(Math.Max(ciphertextLength, 1));

        Span<byte> nonce = stackalloc byte[NonceSize];
        _rxSalt.CopyTo(nonce);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[SaltSize..], counter);

        var ciphertext = sealedPayload.Slice(sizeof(ulong), ciphertextLength);
        var tag = sealedPayload.Slice(sizeof(ulong) + ciphertextLength);

        // The counter is only recorded after authentication succeeds, so a forged frame cannot
        // push the window forward and block real frames.
        try
        {
            lock (_opener)
            {
                _opener.Decrypt(nonce, ciphertext, tag, buffer.AsSpan(0, ciphertextLength));
            }
        }
        catch (CryptographicException ex)
        {
            // On failure the buffer goes back to the pool here and the out value is emptied, so
            // the caller must not return it again.
            ArrayPool<byte>.Shared.Return(buffer);
            buffer = [];
            throw new InvalidDataException("Frame failed authentication; the session is compromised or corrupt.", ex);
        }

        _highestSeenRxCounter = counter;
        _anyReceived = true;
        return ciphertextLength;
    }

    public void Dispose()
    {
        _sealer.Dispose();
        _opener.Dispose();
        CryptographicOperations.ZeroMemory(_txSalt);
        CryptographicOperations.ZeroMemory(_rxSalt);
    }
}
