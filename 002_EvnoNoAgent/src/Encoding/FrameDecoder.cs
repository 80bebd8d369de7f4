/*
 * Turns incoming video payloads into a single BGRA bitmap that other code reads. Decode checks the
 * header and sequence number and then takes one of two paths. For H.264 it feeds the frame's
 * single tile to a Media Foundation decoder, created on first use, and converts the NV12 output.
 * For any other codec it decodes each tile as an image with SkiaSharp and draws it at its
 * rectangle. Creating and painting the surface, and CopyTo, Read and Reset, all run under _gate,
 * so readers see a frame either before or after it is painted, never half-drawn.
 */
using EvnoNo.Agent.Encoding.MediaFoundation;
using EvnoNo.Protocol.Messages;
using SkiaSharp;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// Video karelerini çözüp BGRA bir yüzeye çizen katman.
/// Hangi codec'te gelirse gelsin dışarıdan bakınca aynı görünüm: BGRA kare.
/// </summary>
public sealed class FrameDecoder : IDisposable
{
    static string _preferredCodec = "auto";

    /// <summary>
    /// Tercih edilen codec; boşsa "auto". Değişince desteklenen codec listesi yeniden hesaplanır.
    /// </summary>
    public static string PreferredCodec
    {
        get => _preferredCodec;
        set
        {
            // Null, blank and mixed-case values collapse to one form, so " JPEG " becomes "jpeg".
            // A real change clears the cached codec list so SupportedCodecs rebuilds it.
            var normalized = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant();
            if (normalized == _preferredCodec) return;
            _preferredCodec = normalized;
            _supportedCodecs = null;
        }
    }

    /// <summary>
    /// Bu makinenin çözebildiği codec'ler. Windows'ta MF H.264 çözücüsü varsa ve ne EVNONO_CODEC
    /// ne de tercih "jpeg" ise yalnızca "h264"; aksi halde boş.
    /// </summary>
    static string[]? _supportedCodecs;
    public static string[] SupportedCodecs
    {
        get
        {
            if (_supportedCodecs is null)
            {
                // Computed once and cached until PreferredCodec changes. A later change to the
                // EVNONO_CODEC variable has no effect while the cache holds.
                _supportedCodecs = OperatingSystem.IsWindows()
                                   && Environment.GetEnvironmentVariable("EVNONO_CODEC") != "jpeg"
                                   && PreferredCodec != "jpeg"
                                   && MfH264Decoder.IsSupported
                    ? ["h264"]
                    : [];
            }
            return _supportedCodecs;
        }
    }

    readonly Lock _gate = new();
    SKBitmap? _surface;
    uint _lastSequence;
    /// <summary>
    /// H.264'te süreklilik bozulduktan sonra bir sonraki anahtar kareye kadar kareler çözülmez.
    /// </summary>
    bool _h264WaitingForKeyFrame = true;
    /// <summary>
    /// Held as object and cast at use. It stays null until the first H.264 frame, and it returns to
    /// null after a decoder error.
    /// </summary>
    object? _h264;
    bool _disposed;

    /// <summary>Her çizilen karede tetiklenir.</summary>
    public event Action? FrameUpdated;

    /// <summary>
    /// Kod çözücünün bir anahtar kareye ihtiyacı var (H.264'te süreklilik bozuldu).
    /// </summary>
    public event Action? KeyFrameNeeded;

    /// <summary>Son karenin geldiği codec.</summary>
    public VideoCodec LastCodec { get; private set; }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Sıra numarası geride kaldığı için atılan kareler.
    /// </summary>
    public int DroppedFrames { get; private set; }
    public long LastLatencyMs { get; private set; }
    public bool PrivacyModeActive { get; private set; }

    /// <summary>
    /// Bir kareyi çözer; kare yüzeye çizildiyse true döner.
    /// </summary>
    public bool Decode(ReadOnlyMemory<byte> payload)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Başlıktan kısa ya da ilk baytı 0 olmayan yük video karesi değil.
        if (payload.Length < 22 || payload.Span[0] != 0)
            return false;

        var header = VideoFrameHeader.Parse(payload.Span);
        // Key frames pass regardless of order. With _lastSequence at 10, a delta with sequence 10
        // is dropped, but a key frame with sequence 3 is accepted and moves _lastSequence back to
        // 3.
        if (!header.IsKeyFrame && header.Sequence <= _lastSequence)
        {
            DroppedFrames++;
            return false;
        }

        if (header.Codec == VideoCodec.H264)
        {
            if (!DecodeH264(header, payload)) return false;
        }
        else lock (_gate)
        {
            if (!EnsureSurface(header.Width, header.Height)) return false;
            foreach (var tile in VideoFrameHeader.ReadTiles(payload, header.TileCount))
                PaintTile(tile);
        }

        LastCodec = header.Codec;
        _lastSequence = header.Sequence;
        // Clamped at zero, so a capture timestamp ahead of this machine's clock reads as 0 ms
        // rather than a negative value.
        LastLatencyMs = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - header.CaptureTimestampUnixMs);
        PrivacyModeActive = header.Flags.HasFlag(VideoFrameFlags.PrivacyModeActive);
        FrameUpdated?.Invoke();
        return true;
    }

    bool DecodeH264(VideoFrameHeader header, ReadOnlyMemory<byte> payload)
    {
        if (!OperatingSystem.IsWindows()) return false;

        // This flag starts true and is set true again by Reset and by decoder errors. Until a key
        // frame arrives, every delta is refused and KeyFrameNeeded fires.
        if (_h264WaitingForKeyFrame && !header.IsKeyFrame)
        {
            KeyFrameNeeded?.Invoke();
            return false;
        }

        // H.264 karesi tek döşemede gelir
        var tile = VideoFrameHeader.ReadTiles(payload, header.TileCount).FirstOrDefault();
        if (tile.Data.IsEmpty) return false;

        lock (_gate)
        {
            if (!EnsureSurface(header.Width, header.Height)) return false;
            try
            {
                // If TryCreate yields null, _h264 stays null and creation is tried again on the
                // next frame.
                var decoder = (MfH264Decoder?)(_h264 ??= MfH264Decoder.TryCreate(out _));
                if (decoder is null) return false;

                var surface = _surface!;
                int frames = decoder.Decode(tile.Data.Span, (nv12, stride, chromaOffset, width, height) =>
                {
                    // A zero width or height from the decoder falls back to the stride or the
                    // header height. Both are then capped to the surface size, so conversion never
                    // writes past the bitmap.
                    var rows = Math.Min(height > 0 ? height : header.Height, surface.Height);
                    var drawn = Math.Min(Math.Min(width > 0 ? width : stride, stride), surface.Width);
                    // The fast path converts straight into the surface only when rows are tightly
                    // packed and cover the full width. For example, a 1920-wide surface with
                    // RowBytes 7680 and drawn 1920 takes this path.
                    if (surface.RowBytes == surface.Width * 4 && drawn == surface.Width)
                        Nv12.ToBgra(nv12, stride, chromaOffset, surface.GetPixelSpan(), drawn, Math.Min(rows, surface.Height));
                    else
                    {
                        // Otherwise the frame is converted into a packed buffer of drawn*4 bytes
                        // per row. Each row is then copied to its RowBytes offset in the surface.
                        var scratch = new byte[drawn * rows * 4];
                        Nv12.ToBgra(nv12, stride, chromaOffset, scratch, drawn, rows);
                        for (int y = 0; y < rows; y++)
                        {
                            var scratchRow = scratch.AsSpan(y * drawn * 4, drawn * 4);
                            scratchRow.CopyTo(surface.GetPixelSpan().Slice(y * surface.RowBytes));
                        }
                    }
                });

                // The wait ends only once a key frame has reached the decoder, even if that call
                // produced no output frames.
                if (header.IsKeyFrame) _h264WaitingForKeyFrame = false;
                return frames > 0;
            }
            catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or InvalidOperationException
                                            or ArgumentException)
            {
                (_h264 as IDisposable)?.Dispose();
                _h264 = null;
                // After a decoder failure the decoder is discarded and a key frame is requested.
                // Deltas that follow would reference state the new decoder does not have.
                _h264WaitingForKeyFrame = true;
                KeyFrameNeeded?.Invoke();
                return false;
            }
        }
    }

    void PaintTile(VideoTile tile)
    {
        if (_surface is null || tile.Data.Length == 0) return;

        using var encoded = SKData.CreateCopy(tile.Data.Span);
        using var image = SKImage.FromEncodedData(encoded);
        if (image is null) return;

        using var canvas = new SKCanvas(_surface);
        var destination = SKRect.Create(tile.X, tile.Y, tile.Width, tile.Height);
        canvas.DrawImage(image, destination, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
    }

    bool EnsureSurface(int width, int height)
    {
        if (_surface is not null && Width == width && Height == height) return true;
        // Rejects sizes whose BGRA byte count exceeds one array. For example, 1920x1080 needs
        // 8,294,400 bytes, which is well within the limit.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength) return false;

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var bitmap = new SKBitmap();
        if (!bitmap.TryAllocPixels(info))
        {
            bitmap.Dispose();
            return false;
        }

        // The old surface is disposed only after the new one has allocated. A failed allocation
        // therefore leaves the current frame intact.
        _surface?.Dispose();
        _surface = bitmap;
        Width = width;
        Height = height;

        // A fresh surface starts black, so areas that no tile has painted yet show black.
        using var canvas = new SKCanvas(_surface);
        canvas.Clear(SKColors.Black);
        return true;
    }

    public bool CopyTo(Span<byte> destination)
    {
        lock (_gate)
        {
            if (_surface is null) return false;
            var source = _surface.GetPixelSpan();
            // The destination must hold the whole pixel span, which is RowBytes times Height
            // bytes. Nothing is copied if it is smaller.
            if (destination.Length < source.Length) return false;
            source.CopyTo(destination);
            return true;
        }
    }

    /// <summary>
    /// Yüzeyi kilit altında okur.
    /// </summary>
    public T Read<T>(Func<SKBitmap, T> reader)
    {
        // The lock keeps Decode and Reset from replacing or disposing the bitmap while the reader
        // runs.
        lock (_gate) return reader(_surface!);
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Resetting the sequence lets the next frame through unless its sequence is 0 and it
            // is not a key frame. The H.264 decoder itself is kept.
            _lastSequence = 0;
            _h264WaitingForKeyFrame = true;
            _surface?.Dispose();
            _surface = null;
            Width = 0;
            Height = 0;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate)
        {
            _surface?.Dispose();
            _surface = null;
            (_h264 as IDisposable)?.Dispose();
            _h264 = null;
        }
    }
}
