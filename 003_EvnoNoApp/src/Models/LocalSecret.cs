using System.Security.Cryptography;
using System.Text;
using EvnoNo.Protocol.Security;

namespace EvnoNo.App.Models;

/// <summary>
/// Seals small secrets (saved remote passwords) at rest with a key only this device's identity
/// can produce: the hash of its signature over a fixed label. Ed25519 signatures are
/// deterministic, so the same identity always derives the same key.
/// </summary>
public static class LocalSecret
{
    private static readonly byte[] Label = Encoding.UTF8.GetBytes("EvnoNo.LocalSecret.v1");
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static byte[] KeyFor(DeviceIdentity identity) => SHA256.HashData(identity.Sign(Label));

    public static string Protect(DeviceIdentity identity, string plain)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var sealedBytes = new byte[NonceSize + TagSize + plainBytes.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(KeyFor(identity), TagSize);
        aes.Encrypt(nonce, plainBytes, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>The plain text, or null when nothing is stored or it was sealed by another identity.</summary>
    public static string? Unprotect(DeviceIdentity identity, string? sealedValue)
    {
        if (string.IsNullOrWhiteSpace(sealedValue)) return null;
        try
        {
            var sealedBytes = Convert.FromBase64String(sealedValue);
            if (sealedBytes.Length < NonceSize + TagSize) return null;
            var plainBytes = new byte[sealedBytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(KeyFor(identity), TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), plainBytes);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
