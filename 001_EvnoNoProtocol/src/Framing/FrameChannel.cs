using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

using EvnoNo.Protocol.Security;

namespace EvnoNo.Protocol.Framing;

/// <summary>
/// The full-duplex multiplexed channel. One instance per socket. Frames interleave freely: a
/// private <c>SemaphoreSlim</c> serializes the writes, and the read loop owns the read
/// side outright, so there are no locks a caller could wedge themselves on.
///
/// Crypto is optional. Until <see cref="Crypto"/> is set, frames are sent and received in the clear.
/// </summary>
public sealed class FrameChannel : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly bool _ownsStream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly byte[] _headerBuffer = new byte[8];

    /// <summary>Payloads at or above this size are Brotli-compressed when the frame opts in.</summary>
    public int CompressionThreshold { get; init; } = 4 * 1024;

    public SessionCrypto? Crypto { get; set; }

    /// <summary>Total bytes sent, headers included.</summary>
    public long BytesSent { get; private set; }

    /// <summary>Total bytes received, headers included.</summary>
    public long BytesReceived { get; private set; }

    public FrameChannel(Stream stream, bool ownsStream = true)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _ownsStream = ownsStream;
    }

    /// <summary>
    /// Sends a frame. Compresses first (if allowed and worthwhile), then encrypts (if a session
    /// key is present), in that order: ciphertext is incompressible, so reversing the order would
    /// silently defeat compression.
    /// </summary>
    /// <param name="flushHint">Marks a frame the peer waits on; every frame is flushed as it is written, so this changes nothing.</param>
    public async ValueTask SendAsync(
        ChannelId channel,
        ReadOnlyMemory<byte> payload,
        ushort streamId = 0,
        bool allowCompression = true,
        CancellationToken cancellationToken = default,
        bool flushHint = false)
    {
        FrameFlags flags = FrameFlags.None;
        // Declared outside the locked section so the outer finally returns it even when
        // compression didn't pay off or the lock wait is cancelled.
        byte[]? compressionBuffer = null;

        try
        {
            if (allowCompression && payload.Length >= CompressionThreshold)
            {
                int compressed = TryCompress(payload.Span, out compressionBuffer);
                // Kept only when strictly smaller. Otherwise the original bytes go out and the
                // Compressed flag stays clear, but the rented buffer is still returned below.
                if (compressed > 0 && compressed < payload.Length)
                {
                    payload = compressionBuffer.AsMemory(0, compressed);
                    flags |= FrameFlags.Compressed;
                }
            }

            // Compression runs before the lock so other senders don't wait on Brotli work. Sealing
            // runs under the lock, so frames are sealed in the order they are written.
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            byte[]? sealedBuffer = null;
            try
            {
                if (Crypto is { } crypto)
                {
                    int sealed_ = crypto.Seal(payload.Span, out sealedBuffer);
                    payload = sealedBuffer.AsMemory(0, sealed_);
                    flags |= FrameFlags.Encrypted;
                }

                // Checked after sealing, so the cap applies to the on-wire length, the same 16 MiB
                // that FrameHeader.Parse enforces on receipt.
                if (payload.Length > 16 * 1024 * 1024)
                    throw new InvalidOperationException($"Refusing to send a {payload.Length} byte payload; the limit is 16777216.");

                // The header carries the wire length (after compression and sealing), not the
                // caller's original length.
                var header = new FrameHeader(payload.Length, channel, flags, streamId);
                header.WriteTo(_headerBuffer);

                await _stream.WriteAsync(_headerBuffer, cancellationToken).ConfigureAwait(false);
                await _stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
                await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);

                // For example, a 10,000 byte sealed payload adds 10,008.
                BytesSent += 8 + payload.Length;
            }
            finally
            {
                _writeLock.Release();
                if (sealedBuffer is not null)
                    ArrayPool<byte>.Shared.Return(sealedBuffer);
            }
        }
        finally
        {
            if (compressionBuffer is not null)
                ArrayPool<byte>.Shared.Return(compressionBuffer);
        }
    }

    /// <summary>
    /// Reads the next frame. Owned exclusively by the caller's read loop, so no
    /// locking is needed on the read side at all.
    ///
    /// Returns the decompressed, decrypted payload. The backing array belongs to the returned
    /// frame.
    /// </summary>
    public async ValueTask<EvnoNoFrame?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // A fresh buffer rather than _headerBuffer, which the send side writes under the lock
        // while reads run without it.
        byte[] headerBuffer = new byte[8];

        if (!await ReadExactlyAsync(headerBuffer, cancellationToken).ConfigureAwait(false))
            return null; // clean shutdown

        FrameHeader header = FrameHeader.Parse(headerBuffer);
        BytesReceived += 8 + header.PayloadLength;

        // At least one byte, so even a zero-length frame owns a pooled array to hand over.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(header.PayloadLength, 1));
        bool rented = true;
        try
        {
            if (header.PayloadLength > 0 &&
                !await ReadExactlyAsync(buffer.AsMemory(0, header.PayloadLength), cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException("Transport ended in the middle of a frame payload.");
            }

            byte[] owned = buffer;
            Memory<byte> payload = buffer.AsMemory(0, header.PayloadLength);
            // From here the finally no longer returns buffer; each transform below returns the
            // previous array itself.
            rented = false; // ownership transferred to the returned frame

            // This reverses the send order: decrypt first, then decompress.
            if (header.Flags.HasFlag(FrameFlags.Encrypted))
            {
                if (Crypto is null)
                    throw new InvalidDataException("Received an encrypted frame before the session key was established.");

                int opened = Crypto.Open(payload.Span, out byte[] opened_);
                ArrayPool<byte>.Shared.Return(owned);
                owned = opened_;
                payload = opened_.AsMemory(0, opened);
            }

            if (header.Flags.HasFlag(FrameFlags.Compressed))
            {
                int decompressed = Decompress(payload.Span, out byte[] decompressed_);
                ArrayPool<byte>.Shared.Return(owned);
                owned = decompressed_;
                payload = decompressed_.AsMemory(0, decompressed);
            }

            // PayloadLength now reports the decoded length; BytesReceived already counted the wire
            // length.
            header = header with { PayloadLength = payload.Length };
            return new EvnoNoFrame(header, owned, payload.Length);
        }
        finally
        {
            if (rented)
                ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <returns><c>false</c> on a clean end-of-stream before any bytes; throws on a torn frame.</returns>
    private async ValueTask<bool> ReadExactlyAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _stream.ReadAsync(buffer[read..], cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                // This is end-of-stream before any byte of this read. For a header it means
                // shutdown; for a payload the caller turns it into an error.
                if (read == 0)
                    return false;
                throw new InvalidDataException("Transport closed mid-frame.");
            }
            read += n;
        }
        return true;
    }

    /// <returns>The compressed length, written into a pooled buffer the caller must return.</returns>
    private static int TryCompress(ReadOnlySpan<byte> source, out byte[] buffer)
    {
        // Quality 1: speed matters more than ratio on a real-time path.
        buffer = ArrayPool<byte>.Shared.Rent(source.Length);
        // The output buffer is only as large as the input, so output that doesn't fit returns 0
        // and the payload is sent uncompressed. The buffer stays rented for the caller to return.
        if (!BrotliEncoder.TryCompress(source, buffer, out int written, quality: 1, window: 22))
            return 0;
        return written;
    }

    private static int Decompress(ReadOnlySpan<byte> source, out byte[] buffer)
    {
        // This grows fourfold per failed attempt. From 8,192 it goes 32,768, 131,072 … 33,554,432,
        // which is the last size tried before throwing.
        int capacity = Math.Max(source.Length * 4, 8 * 1024);
        while (true)
        {
            buffer = ArrayPool<byte>.Shared.Rent(capacity);
            if (BrotliDecoder.TryDecompress(source, buffer, out int written))
                return written;

            ArrayPool<byte>.Shared.Return(buffer);
            capacity *= 4;
            if (capacity > 32 * 1024 * 1024)
                throw new InvalidDataException("Compressed frame expands beyond the allowed payload size.");
        }
    }

    /// <summary>
    /// Disposes the channel. It deliberately does NOT wait for an in-flight <see cref="SendAsync"/>
    /// to release the write lock: if the transport had stopped draining, a blocked
    /// <c>_stream.WriteAsync</c> would never un-block, and waiting here would deadlock the disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _writeLock.Dispose();
        // When ownsStream is false, closing the stream is left to whoever passed it in.
        if (_ownsStream)
            await _stream.DisposeAsync().ConfigureAwait(false);
    }
}
