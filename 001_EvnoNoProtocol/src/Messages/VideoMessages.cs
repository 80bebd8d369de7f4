/*
 * Encodes and decodes the little-endian video messages: a frame header followed by its tiles, a
 * cursor shape and a cursor position. Each writer fills a caller-supplied span that must hold at
 * least the packet's size, starting with a VideoPacketType byte, and each parser throws
 * InvalidDataException when its input is shorter than that size. Tile data and cursor pixels are
 * returned as slices of the caller's payload memory rather than copies, so that memory must stay
 * valid while they are used.
 */
using System.Buffers.Binary;

namespace EvnoNo.Protocol.Messages;

/// <summary>Fixed header opening each fragment of a frame payload.</summary>
/// <remarks>
/// Codec, monitor, dimensions and sequence are carried in the header. Each tile
/// that follows carries its own screen rectangle and data length.
/// </remarks>
public readonly record struct VideoFrameHeader
{
    /// <summary>
    /// Sum of the fields as WriteTo lays them out: type, codec, flags and monitor take one byte
    /// each, then width 2, height 2, sequence 4, timestamp 8 and tile count 2, giving 4 + 18 = 22.
    /// </summary>
    public const int Size = 22;

    public required VideoCodec Codec { get; init; }
    public required VideoFrameFlags Flags { get; init; }
    public required byte MonitorIndex { get; init; }
    public required ushort Width { get; init; }
    public required ushort Height { get; init; }
    public required uint Sequence { get; init; }
    public required long CaptureTimestampUnixMs { get; init; }
    public required ushort TileCount { get; init; }

    public bool IsKeyFrame => Flags.HasFlag(VideoFrameFlags.KeyFrame);

    public void WriteTo(Span<byte> destination)
    {
        // Byte 0 tags the packet kind; Parse rejects any payload whose first byte is not Frame.
        destination[0] = (byte)VideoPacketType.Frame;
        destination[1] = (byte)Codec;
        destination[2] = (byte)Flags;
        destination[3] = MonitorIndex;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], Height);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], Sequence);
        BinaryPrimitives.WriteInt64LittleEndian(destination[12..], CaptureTimestampUnixMs);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[20..], TileCount);
    }

    public static VideoFrameHeader Parse(ReadOnlySpan<byte> source)
    {
        if (source.Length < Size)
        {
            throw new InvalidDataException("Truncated video frame header.");
        }
        if (source[0] != (byte)VideoPacketType.Frame)
        {
            throw new InvalidDataException($"Expected a frame packet, got {(VideoPacketType)source[0]}.");
        }
        // Codec and flags are cast straight from their bytes, so unknown values pass through as
        // unnamed enum values.
        return new VideoFrameHeader
        {
            Codec = (VideoCodec)source[1],
            Flags = (VideoFrameFlags)source[2],
            MonitorIndex = source[3],
            Width = BinaryPrimitives.ReadUInt16LittleEndian(source[4..]),
            Height = BinaryPrimitives.ReadUInt16LittleEndian(source[6..]),
            Sequence = BinaryPrimitives.ReadUInt32LittleEndian(source[8..]),
            CaptureTimestampUnixMs = BinaryPrimitives.ReadInt64LittleEndian(source[12..]),
            TileCount = BinaryPrimitives.ReadUInt16LittleEndian(source[20..]),
        };
    }

    /// <summary>Enumerates the tiles that follow the header in a payload.</summary>
    public static IEnumerable<VideoTile> ReadTiles(ReadOnlyMemory<byte> payload, ushort tileCount)
    {
        // Tiles start right after the fixed header, so the first tile entry is read at byte 22.
        int offset = Size;
        // This is an iterator, so nothing is checked until enumeration, and each
        // InvalidDataException surfaces mid-loop after the earlier tiles have already been
        // yielded.
        for (int i = 0; i < tileCount; i++)
        {
            // The span is taken again on each pass rather than once before the loop, since a span
            // cannot be carried across a yield return.
            var span = payload.Span;
            // Each tile entry needs 12 bytes: index, x, y and width as two bytes each, then a
            // four-byte data length.
            if (offset + 12 > payload.Length)
            {
                throw new InvalidDataException($"Video payload ended after {i} of {tileCount} tiles.");
            }
            ushort tileIndex = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
            ushort x = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 2)..]);
            ushort y = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 4)..]);
            ushort width = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 6)..]);
            // A length above int.MaxValue wraps negative here, for example 0xFFFFFFFF becomes -1,
            // which the next check rejects.
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(offset + 8)..]);
            offset += 12;
            if (length < 0 || offset + length > payload.Length)
            {
                throw new InvalidDataException($"Tile {i} claims {length} bytes but the payload is exhausted.");
            }
            // For the first tile with length 100, the data slice covers bytes 34 through 133 and
            // the next entry starts at 134.
            yield return new VideoTile(tileIndex, x, y, width, payload.Slice(offset, length));
            offset += length;
        }
    }

    /// <summary>
    /// Writes 12 bytes: x, y, width and height as two bytes each, then the length as four bytes; a
    /// negative dataLength is written as its unsigned bit pattern.
    /// </summary>
    public static void WriteTileHeader(Span<byte> destination, ushort x, ushort y, ushort width, ushort height, int dataLength)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(destination, x);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], y);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], width);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], height);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], (uint)dataLength);
    }
}

/// <summary>
/// A pointer image, carried with its hotspot separately from the frame.
/// </summary>
public readonly record struct CursorShapePacket
{
    /// <summary>
    /// One type byte, one hidden flag, then four two-byte values.
    /// </summary>
    public const int HeaderSize = 10;

    public required ushort Width { get; init; }
    public required ushort Height { get; init; }
    public required ushort HotspotX { get; init; }
    public required ushort HotspotY { get; init; }
    public required bool IsHidden { get; init; }

    /// <summary>
    /// Pixel data following the header.
    /// </summary>
    public ReadOnlyMemory<byte> Pixels { get; init; }

    public void WriteHeaderTo(Span<byte> destination)
    {
        destination[0] = (byte)VideoPacketType.CursorShape;
        // Parse treats any nonzero byte here as hidden.
        destination[1] = IsHidden ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], Width);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], Height);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], HotspotX);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[8..], HotspotY);
    }

    public static CursorShapePacket Parse(ReadOnlyMemory<byte> payload)
    {
        ReadOnlySpan<byte> span = payload.Span;
        if (span.Length < HeaderSize)
        {
            throw new InvalidDataException("Truncated cursor shape packet.");
        }
        return new CursorShapePacket
        {
            IsHidden = span[1] != 0,
            Width = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]),
            Height = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]),
            HotspotX = BinaryPrimitives.ReadUInt16LittleEndian(span[6..]),
            HotspotY = BinaryPrimitives.ReadUInt16LittleEndian(span[8..]),
            Pixels = payload[HeaderSize..],
        };
    }
}

/// <summary>The current pointer position.</summary>
public readonly record struct CursorPositionPacket(float X, float Y)
{
    /// <summary>
    /// One type byte followed by two four-byte floats.
    /// </summary>
    public const int Size = 9;

    public void WriteTo(Span<byte> destination)
    {
        destination[0] = (byte)VideoPacketType.CursorPosition;
        BinaryPrimitives.WriteSingleLittleEndian(destination[1..], X);
        BinaryPrimitives.WriteSingleLittleEndian(destination[5..], Y);
    }

    public static CursorPositionPacket Parse(ReadOnlySpan<byte> source)
    {
        if (source.Length < Size)
        {
            throw new InvalidDataException("Truncated cursor position packet.");
        }
        // Byte 0 is skipped here; only the length is checked before reading the two coordinates.
        return new CursorPositionPacket(
            BinaryPrimitives.ReadSingleLittleEndian(source[1..]),
            BinaryPrimitives.ReadSingleLittleEndian(source[5..]));
    }
}
