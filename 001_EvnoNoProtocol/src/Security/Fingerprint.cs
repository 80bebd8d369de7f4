using System.Security.Cryptography;
using System.Text;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// Human-comparable codes: groups of four upper-case hex digits joined by dashes, e.g.
/// <c>3F0A-91C2-7B44</c>. Compare them ignoring case.
/// </summary>
public static class Fingerprint
{
    /// <summary>Bytes per group; two bytes give four hex digits.</summary>
    private const int GroupBytes = 2;

    /// <summary>Formats the first <paramref name="groups"/> × 2 bytes of <paramref name="material"/>.</summary>
    public static string Format(byte[] material, int groups)
    {
        ArgumentNullException.ThrowIfNull(material);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(groups * GroupBytes, material.Length, nameof(groups));

        var text = new StringBuilder(groups * 5);
        for (var i = 0; i < groups; i++)
        {
            if (i > 0) text.Append('-');
            text.Append(Convert.ToHexString(material, i * GroupBytes, GroupBytes));
        }
        return text.ToString();
    }

    /// <summary>
    /// The fingerprint of a long-term identity key: eight groups (128 bits) of its SHA-256 hash.
    /// </summary>
    public static string ForPublicKey(ReadOnlySpan<byte> publicKey)
        => Format(SHA256.HashData(publicKey), 8);
}
