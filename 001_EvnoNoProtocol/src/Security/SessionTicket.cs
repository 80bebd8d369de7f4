using System.Buffers.Text;
using System.Text.Json;

namespace EvnoNo.Protocol.Security;

/// <summary>
/// The server's signed statement that one viewer key may open one session to one host key.
/// Encoded as <c>base64url(json) "." base64url(Ed25519 signature over the json bytes)</c>,
/// the JSON holding <c>sessionId</c>, <c>hostKey</c> and <c>viewerKey</c> (keys base64).
/// </summary>
public sealed class SessionTicket
{
    private SessionTicket(string sessionId, byte[] hostKey, byte[] viewerKey)
    {
        SessionId = sessionId;
        HostKey = hostKey;
        ViewerKey = viewerKey;
    }

    public string SessionId { get; }
    public byte[] HostKey { get; }
    public byte[] ViewerKey { get; }

    /// <summary>
    /// The ticket, or null when there is none or its signature does not verify.
    /// </summary>
    /// <exception cref="FormatException">The ticket or the key is malformed.</exception>
    public static SessionTicket? Verify(string? encoded, byte[] serverPublicKey)
    {
        if (string.IsNullOrEmpty(encoded))
            return null;

        var parts = encoded.Split('.');
        if (parts.Length != 2)
            throw new FormatException("A session ticket has two dot-separated parts.");
        if (serverPublicKey.Length != 32)
            throw new FormatException("The server's ticket key is not an Ed25519 public key.");

        var body = Base64Url.DecodeFromChars(parts[0]);
        var signature = Base64Url.DecodeFromChars(parts[1]);
        if (!DeviceIdentity.FromPublicKey(serverPublicKey).Verify(body, signature))
            return null;

        try
        {
            var fields = JsonSerializer.Deserialize<Fields>(body, EvnoNoJson.Options)
                ?? throw new FormatException("Empty session ticket.");
            return new SessionTicket(fields.SessionId, Convert.FromBase64String(fields.HostKey),
                Convert.FromBase64String(fields.ViewerKey));
        }
        catch (JsonException ex)
        {
            throw new FormatException("The session ticket's content is not valid.", ex);
        }
    }

    /// <summary>True when the ticket names this session, this host key and this viewer key.</summary>
    public bool Authorises(string sessionId, byte[] hostIdentityKey, byte[] viewerIdentityKey)
        => string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase)
           && HostKey.AsSpan().SequenceEqual(hostIdentityKey)
           && ViewerKey.AsSpan().SequenceEqual(viewerIdentityKey);

    private sealed record Fields(string SessionId, string HostKey, string ViewerKey);
}
