using System.Buffers.Binary;
using System.Text;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// The flat payload a tunnel stream frame carries on the wire:
/// <c>[1:opcode][4:streamId LE][payload]</c>.
/// </summary>
/// <param name="Opcode">what the content of <paramref name="Payload"/> means</param>
/// <param name="StreamId">the logical tunnel stream this frame belongs to</param>
/// <param name="Payload">zero or more bytes of opcode-specific content</param>
public readonly record struct TunnelFrame(
    TunnelOpcode Opcode,
    uint StreamId,
    ReadOnlyMemory<byte> Payload)
{
    /// <summary>Fixed header size: 1 opcode + 4 streamId.</summary>
    public const int HeaderSize = 1 + 4;

    /// <summary>Encodes <paramref name="opcode"/>, <paramref name="streamId"/> and <paramref name="payload"/>.</summary>
    public static byte[] Encode(TunnelOpcode opcode, uint streamId, ReadOnlySpan<byte> payload)
    {
        // An empty payload gives a frame of exactly HeaderSize (5) bytes.
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = (byte)opcode;
        // Stream id is little-endian at offset 1; the payload starts at offset 5.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1), streamId);
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>Encodes <paramref name="opcode"/> and <paramref name="streamId"/> with a UTF-8 <paramref name="text"/> payload.</summary>
    public static byte[] Encode(TunnelOpcode opcode, uint streamId, string text)
        => Encode(opcode, streamId, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Decodes a frame, or <c>null</c> if the input is shorter than the fixed
    /// header. An unrecognised opcode still decodes; the caller decides what to
    /// do about it.
    /// </summary>
    public static TunnelFrame? Decode(ReadOnlyMemory<byte> frame)
    {
        // Short input returns null instead of throwing; exactly 5 bytes decode with an empty
        // payload.
        if (frame.Length < HeaderSize) return null;
        var span = frame.Span;
        // The cast does not check that the opcode is defined.
        var opcode = (TunnelOpcode)span[0];
        var streamId = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(1));
        // Payload is a slice of the caller's memory, not a copy, so changes to that buffer show
        // through.
        return new TunnelFrame(opcode, streamId, frame.Slice(HeaderSize));
    }

    /// <summary>
    /// Splits an <see cref="TunnelOpcode.Open"/> target of the form <c>host:port</c> at its last
    /// colon, so an IPv6 host may come bare or in brackets (<c>[::1]:22</c>).
    /// </summary>
    public static bool TryParseEndpoint(string target, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var colon = target.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(target.AsSpan(colon + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
        {
            port = 0;
            return false;
        }

        host = target[..colon];
        if (host.StartsWith('[') && host.EndsWith(']'))
            host = host[1..^1];
        return host.Length > 0;
    }

    /// <summary>Payload as UTF-8 text.</summary>
    public string Text => Encoding.UTF8.GetString(Payload.Span);
}
