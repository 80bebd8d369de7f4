using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace EvnoNo.Protocol.Turn;

/// <summary>
/// One STUN message (RFC 5389) as TURN uses it: a 20-byte header, then type-length-value
/// attributes padded to four bytes. Over TCP, messages follow one another with no extra framing.
/// </summary>
public sealed class StunMessage
{
    public const uint MagicCookie = 0x2112A442;
    private const int HeaderSize = 20;

    // Methods (RFC 5389, RFC 5766, RFC 6062) and the class bits added to them.
    public const ushort Binding = 0x001;
    public const ushort Allocate = 0x003;
    public const ushort Refresh = 0x004;
    public const ushort CreatePermission = 0x008;
    public const ushort ConnectionBind = 0x00B;
    public const ushort ConnectionAttempt = 0x00C;
    public const ushort IndicationClass = 0x010;
    public const ushort SuccessClass = 0x100;
    public const ushort ErrorClass = 0x110;

    // Attributes.
    public const ushort MappedAddress = 0x0001;
    public const ushort Username = 0x0006;
    public const ushort MessageIntegrity = 0x0008;
    public const ushort ErrorCode = 0x0009;
    public const ushort Lifetime = 0x000D;
    public const ushort XorPeerAddress = 0x0012;
    public const ushort Realm = 0x0014;
    public const ushort Nonce = 0x0015;
    public const ushort XorRelayedAddress = 0x0016;
    public const ushort RequestedTransport = 0x0019;
    public const ushort XorMappedAddress = 0x0020;
    public const ushort ConnectionId = 0x002A;

    private readonly List<(ushort Type, byte[] Value)> _attributes = [];

    private StunMessage(ushort type, byte[] transactionId)
    {
        Type = type;
        TransactionId = transactionId;
    }

    public ushort Type { get; }
    public byte[] TransactionId { get; }

    /// <summary>The method with the class bits cleared (valid for methods below 0x10).</summary>
    public ushort Method => (ushort)(Type & ~ErrorClass);
    public ushort Class => (ushort)(Type & ErrorClass);

    public static StunMessage Request(ushort method) => new(method, RandomNumberGenerator.GetBytes(12));

    public StunMessage Add(ushort type, byte[] value)
    {
        _attributes.Add((type, value));
        return this;
    }

    public byte[]? Get(ushort type) => _attributes.FirstOrDefault(a => a.Type == type).Value;

    /// <summary>The code and reason of an error response, or null when there is none.</summary>
    public (int Code, string Reason)? Error => Get(ErrorCode) is { Length: >= 4 } v
        ? (v[2] * 100 + v[3], System.Text.Encoding.UTF8.GetString(v, 4, v.Length - 4))
        : null;

    /// <summary>Encodes the message, appending MESSAGE-INTEGRITY when a key is given.</summary>
    public byte[] Encode(byte[]? integrityKey)
    {
        var body = new MemoryStream();
        foreach (var (type, value) in _attributes)
            WriteAttribute(body, type, value);

        var length = (int)body.Length + (integrityKey is null ? 0 : 4 + 20);
        var message = new MemoryStream();
        Span<byte> header = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt16BigEndian(header, Type);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)length);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], MagicCookie);
        TransactionId.CopyTo(header[8..]);
        message.Write(header);
        body.Position = 0;
        body.CopyTo(message);

        if (integrityKey is not null)
        {
            // The HMAC covers everything before the attribute, with the length already counting it.
            var mac = HMACSHA1.HashData(integrityKey, message.ToArray());
            WriteAttribute(message, MessageIntegrity, mac);
        }
        return message.ToArray();
    }

    /// <summary>Reads exactly one message, or null at a clean end of stream.</summary>
    public static async Task<StunMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderSize];
        var read = 0;
        while (read < HeaderSize)
        {
            var n = await stream.ReadAsync(header.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                if (read == 0) return null;
                throw new IOException("The TURN connection closed mid-message.");
            }
            read += n;
        }
        if (BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)) != MagicCookie)
            throw new TurnException("The TURN server sent something that is not a STUN message.");

        var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);

        var message = new StunMessage(BinaryPrimitives.ReadUInt16BigEndian(header), header[8..]);
        for (var offset = 0; offset + 4 <= body.Length;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(offset + 2));
            if (offset + 4 + length > body.Length)
                throw new TurnException("A STUN attribute runs past the end of its message.");
            message._attributes.Add((type, body.AsSpan(offset + 4, length).ToArray()));
            offset += 4 + (length + 3) / 4 * 4;
        }
        return message;
    }

    /// <summary>Encodes an XOR-…-ADDRESS value (RFC 5389 §15.2).</summary>
    public byte[] XorAddress(IPEndPoint endpoint)
    {
        var address = endpoint.Address.GetAddressBytes();
        var value = new byte[4 + address.Length];
        value[1] = endpoint.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)2;
        BinaryPrimitives.WriteUInt16BigEndian(value.AsSpan(2), (ushort)(endpoint.Port ^ (MagicCookie >> 16)));
        var mask = XorMask();
        for (var i = 0; i < address.Length; i++)
            value[4 + i] = (byte)(address[i] ^ mask[i]);
        return value;
    }

    /// <summary>Decodes an XOR-…-ADDRESS attribute of this message, or null when it is absent.</summary>
    public IPEndPoint? GetXorAddress(ushort type)
    {
        if (Get(type) is not { Length: 8 or 20 } value)
            return null;
        var port = BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(2)) ^ (int)(MagicCookie >> 16);
        var mask = XorMask();
        var address = new byte[value.Length - 4];
        for (var i = 0; i < address.Length; i++)
            address[i] = (byte)(value[4 + i] ^ mask[i]);
        return new IPEndPoint(new IPAddress(address), port);
    }

    /// <summary>The magic cookie followed by the transaction id, as XOR-ed over addresses.</summary>
    private byte[] XorMask()
    {
        var mask = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(mask, MagicCookie);
        TransactionId.CopyTo(mask, 4);
        return mask;
    }

    private static void WriteAttribute(Stream destination, ushort type, byte[] value)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(header, type);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)value.Length);
        destination.Write(header);
        destination.Write(value);
        destination.Write(new byte[(4 - value.Length % 4) % 4]);
    }
}
