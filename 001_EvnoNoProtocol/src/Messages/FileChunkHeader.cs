using System;
using System.Buffers.Binary;
using System.IO;
namespace EvnoNo.Protocol.Messages;
/// <summary>
/// Header for a file-chunk datagram. The wire layout for one chunk is
/// <c>0x01 | transferId (uint32 LE) | offset (int64 LE) | data</c>, i.e. a
/// 13-byte header followed by the chunk bytes. The kind byte marks it as a file
/// transfer datagram so the reliable channel can demultiplex it from its own
/// framed traffic.
/// </summary>
/// <param name="TransferId">
/// Chosen by the sender, which is the only side that knows a file is being
/// sent: from a single counter starting at 1 and shared by both directions.
/// Only the viewer initiates transfers today, but the receiving side is built
/// to accept either, so a transfer the host initiates would need to avoid
/// colliding with one already in flight. See <c>FileTransfer</c> in the
/// Desktop feature for the receive-side stream handling.
/// </param>
/// <param name="Offset">Byte offset of this chunk within the file.</param>
public readonly record struct FileChunkHeader(uint TransferId, long Offset)
{
    /// <summary>Total prefix size in bytes.</summary>
    public const int Size = 1 + sizeof(uint) + sizeof(long);
    /// <summary>Serializes the prefix into <paramref name="destination"/>.</summary>
    /// <param name="destination">Span to write into; must be at least <see cref="Size"/> bytes.</param>
    public void WriteTo(Span<byte> destination)
    {
        // Parse reads past this kind byte without checking it, so a caller must have demultiplexed
        // on it already.
        destination[0] = 1;
        // TransferId fills bytes 1–4 and Offset bytes 5–12, so id 1 at offset 0 writes 01 01 00 00
        // 00 followed by eight zero bytes. A destination shorter than Size throws.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[1..], TransferId);
        BinaryPrimitives.WriteInt64LittleEndian(destination[(1 + sizeof(uint))..], Offset);
    }
    /// <summary>Parses a prefix from the start of a chunk datagram.</summary>
    /// <param name="source">Buffer beginning at the chunk's kind byte.</param>
    /// <exception cref="InvalidDataException">Buffer too short.</exception>
    public static FileChunkHeader Parse(ReadOnlySpan<byte> source)
    {
        // Checking up front turns a truncated datagram into InvalidDataException instead of an
        // out-of-range exception from BinaryPrimitives.
        if (source.Length < Size)
        {
            throw new InvalidDataException("Truncated file chunk header.");
        }
        // Values are returned as read, and any range check on Offset is left to the caller.
        return new FileChunkHeader(
            BinaryPrimitives.ReadUInt32LittleEndian(source[1..]),
            BinaryPrimitives.ReadInt64LittleEndian(source[(1 + sizeof(uint))..]));
    }
}
