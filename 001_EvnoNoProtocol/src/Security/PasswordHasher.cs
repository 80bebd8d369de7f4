using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// Argon2id password hashing with 64 MiB of memory, 3 iterations and 2 lanes, plus the
/// HMAC proof used during the handshake.
/// </summary>
public static class PasswordHasher
{
    /// <summary>16 bytes of OS CSPRNG salt per hash.</summary>
    public const int SaltSize = 16;

    /// <summary>The derived key length, which is also the proof segment length.</summary>
    public const int KeySize = 32;

    /// <summary>
    /// Changing any of these Argon2 settings changes every derived key, so every stored hash and
    /// every peer must match, because the encoded form does not record them.
    /// </summary>
    private const int MemoryKib = 65536;
    private const int Iterations = 3;
    private const int Parallelism = 2;

    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    /// <summary>
    /// Derives the Argon2id key that both the handshake proof and the stored hash are built from.
    /// </summary>
    public static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
    {
        // Empty passwords are rejected, so a blank field can never yield a valid key.
        ArgumentException.ThrowIfNullOrEmpty(password);

        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt.ToArray())
            .WithMemoryAsKB(MemoryKib)
            .WithIterations(Iterations)
            .WithParallelism(Parallelism)
            .Build();

        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);

        var key = new byte[KeySize];
        // The password is hashed as UTF-8, so the same text gives the same key on every platform.
        generator.GenerateBytes(Encoding.UTF8.GetBytes(password), key);
        return key;
    }

    /// <summary>
    /// HMAC-SHA256 over the per-connection transcript. The key is the raw Argon2 output -- never
    /// base64 text -- so viewer and host interoperate. A snooper sees only this proof, never
    /// the password, and the transcript binds it to this exact session.
    /// </summary>
    public static byte[] ComputeProof(ReadOnlySpan<byte> derivedKey, ReadOnlySpan<byte> transcript)
        => HMACSHA256.HashData(derivedKey, transcript);

    public static bool VerifyProof(ReadOnlySpan<byte> derivedKey, ReadOnlySpan<byte> transcript, ReadOnlySpan<byte> proof)
    {
        Span<byte> expected = stackalloc byte[KeySize];
        // Any proof length other than 32 bytes fails, because FixedTimeEquals returns false on a
        // length mismatch.
        HMACSHA256.HashData(derivedKey, transcript, expected);
        return CryptographicOperations.FixedTimeEquals(expected, proof);
    }

    /// <summary>
    /// Stores a derived key together with its salt in the <c>argon2id$salt_b64$hash_b64</c> layout.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> derivedKey)
        => $"argon2id${Convert.ToBase64String(salt)}${Convert.ToBase64String(derivedKey)}";

    public static bool TryDecode(string encoded, out byte[] salt, out byte[] derivedKey)
    {
        salt = Array.Empty<byte>();
        derivedKey = Array.Empty<byte>();

        if (string.IsNullOrEmpty(encoded))
        {
            return false;
        }

        var segments = encoded.Split('$');
        // A value with extra '$' separators or another algorithm tag is rejected, not partly
        // parsed.
        if (segments.Length != 3 || segments[0] != "argon2id")
        {
            return false;
        }

        try
        {
            salt = Convert.FromBase64String(segments[1]);
            derivedKey = Convert.FromBase64String(segments[2]);
            // Valid base64 with the wrong decoded length also fails, so a truncated record never
            // verifies.
            return salt.Length == SaltSize && derivedKey.Length == KeySize;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Convenience wrapper that salts, derives and encodes in one call.</summary>
    public static string Hash(string password)
    {
        var salt = GenerateSalt();
        var key = DeriveKey(password, salt);
        try
        {
            return Encode(salt, key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static bool Verify(string password, string encoded)
    {
        if (!TryDecode(encoded, out var salt, out var expected))
        {
            return false;
        }

        var key = DeriveKey(password, salt);
        try
        {
            // The time-constant comparison keeps the match time from showing how many leading
            // bytes were right.
            return CryptographicOperations.FixedTimeEquals(key, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Generates a one-time password without look-alike characters, so a user reading it aloud
    /// over a call never confuses '0' with 'O' or '1' with 'l'.
    /// </summary>
    public static string GenerateOneTimePassword(int length = 8)
    {
        // Out of 29 characters, eight picks give about 39 bits of entropy; GetInt32 avoids modulo
        // bias.
        const string alphabet = "23456789abcdefghjkmnpqrstwxyz";
        var value = new char[length];
        for (var i = 0; i < length; i++)
        {
            value[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        return new string(value);
    }
}
