using System.Buffers;

namespace EvnoNo.Protocol.Framing;

/// <summary>
/// A frame whose payload lives in a pooled buffer. Dispose to return the buffer.
/// </summary>
public sealed class EvnoNoFrame : IDisposable
{
    private byte[]? _rented;
    private readonly int _length;

    internal EvnoNoFrame(FrameHeader header, byte[] rented, int length)
    {
        Header = header;
        _rented = rented;
        _length = length;
    }

    public FrameHeader Header { get; }
    public ChannelId Channel => Header.Channel;
    public ushort StreamId => Header.StreamId;

    /// <summary>
    /// A rented array may be longer than _length, so the view is cut to that length. Do not use a
    /// span obtained here after Dispose.
    /// </summary>
    public ReadOnlySpan<byte> Payload => _rented is null
        ? throw new ObjectDisposedException(nameof(EvnoNoFrame))
        : _rented.AsSpan(0, _length);

    /// <summary>Copies the payload.</summary>
    public byte[] ToArray() => Payload.ToArray();

    public void Dispose()
    {
        // Only one of several repeated or racing Dispose calls gets the array, so it is returned
        // once.
        byte[]? rented = Interlocked.Exchange(ref _rented, null);
        if (rented is not null)
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
