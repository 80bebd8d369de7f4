/*
 * Encodes and decodes the fixed 8-byte frame header: bytes 0–3 hold the payload length as a
 * little-endian uint32, byte 4 the channel, byte 5 the flags, and bytes 6–7 the stream id.
 */
using System.Buffers.Binary;

namespace EvnoNo.Protocol.Framing;

/// <summary>
/// The decoded metadata of one frame: an 8-byte little-endian header of payload length, channel,
/// flags and stream id.
/// </summary>
public readonly record struct FrameHeader(
    int PayloadLength,
    ChannelId Channel,
    FrameFlags Flags,
    ushort StreamId)
{
    public void WriteTo(Span<byte> destination)
    {
        if (destination.Length < 8)
            throw new ArgumentException("Destination too small for a frame header.", nameof(destination));

        BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)PayloadLength);
        destination[4] = (byte)Channel;
        destination[5] = (byte)Flags;
        // Stream id 0x0102 is written as bytes 02 01.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], StreamId);
    }

    public static FrameHeader Parse(ReadOnlySpan<byte> source)
    {
        if (source.Length < 8)
            throw new ArgumentException("Source too small for a frame header.", nameof(source));

        uint length = BinaryPrimitives.ReadUInt32LittleEndian(source);
        // Checking the unsigned value before the int cast means a length like 0x80000000 is
        // rejected here rather than becoming negative.
        if (length > 16 * 1024 * 1024)
            throw new InvalidDataException($"Frame payload of {length} bytes exceeds the 16777216 byte limit.");

        return new FrameHeader(
            (int)length,
            (ChannelId)source[4],
            (FrameFlags)source[5],
            BinaryPrimitives.ReadUInt16LittleEndian(source[6..]));
    }
}
