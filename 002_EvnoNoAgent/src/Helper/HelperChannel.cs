using System.Buffers.Binary;
using System.IO;

namespace EvnoNo.Agent.Helper;

/// <summary>
/// The pipe between the service and its helper, named for the session it serves. Each message is a five-byte header, the kind and then a little-endian
/// length, followed by a body of raw pixels or one small piece of JSON. The limit means a corrupt length cannot make either side allocate it.
/// </summary>
internal static class HelperChannel
{
    /// <summary>The name both sides take their pipe's name from.</summary>
    public const string ServiceName = "EvnoNoHelper";

    /// <summary>A little more than twice a 4K 32-bit frame, the largest body a message may carry.</summary>
    public const int MaxBodyBytes = 64 * 1024 * 1024;

    /// <summary>The pipe's name for the given session.</summary>
    public static string PipeName(int sessionId) => $"{ServiceName}.session{sessionId}";

    public static async Task WriteAsync(Stream stream, HelperMessage kind, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        // Byte 0 is the kind and bytes 1 to 4 the body length, so a 300-byte body gives a length
        // field of 2C 01 00 00.
        var header = new byte[5];
        header[0] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), body.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        // An empty body sends the header alone, and ReadAsync reads no body when the length is
        // zero.
        if (!body.IsEmpty)
        {
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        }
        // The flush pushes each message out as a whole rather than leaving part of it buffered.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads exactly one message, or returns null when the other end has finished, which is a reason to stop rather than an error. The body is read into
    /// the buffer the caller's allocator returns and is only good until that buffer is reused.
    /// </summary>
    public static async Task<(HelperMessage Kind, ReadOnlyMemory<byte> Body)?> ReadAsync(Stream stream, Func<int, byte[]> rent, CancellationToken cancellationToken)
    {
        var header = new byte[5];
        if (!await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        // The length is checked before the allocator is called, so the allocator is never asked
        // for more than MaxBodyBytes.
        if (length < 0 || length > MaxBodyBytes)
        {
            throw new InvalidDataException($"The helper sent a {length}-byte message, which is not a size this carries.");
        }
        var body = rent(length);
        // If the stream ends partway through a body, the result is the same null as a clean end.
        if (length > 0 && !await ReadExactlyAsync(stream, body.AsMemory(0, length), cancellationToken).ConfigureAwait(false))
        {
            return null;
        }
        return ((HelperMessage)header[0], body.AsMemory(0, length));
    }

    /// <summary>
    /// Returns false only when the stream ends before the buffer is full, and whatever was read by
    /// then is dropped.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // A read may return fewer bytes than were asked for, which is why this loops.
            var got = await stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            if (got == 0)
            {
                return false;
            }
            read += got;
        }
        return true;
    }
}
