using EvnoNo.Agent.Capture;
using EvnoNo.Protocol.Messages;
using SkiaSharp;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// The JPEG tile encoder: only the tiles that changed are sent, each as a JPEG drawn into its own
/// rectangle of the picture. Portable, so it is the encoder wherever H.264 is not, and the safety
/// net H.264 falls back to.
/// </summary>
public sealed class FrameEncoder : IVideoEncoder
{
    private readonly TileDiffer _differ = new();
    private readonly List<(CaptureRect Region, SKData Data)> _tiles = [];
    /// <summary>Reused for every frame; what Encode returns is valid until the next call.</summary>
    private byte[] _output = new byte[256 * 1024];
    private bool _keyFrame = true;
    private uint _sequence;
    private bool _disposed;

    public EncoderSettings Settings { get; set; } = new();

    public int LastFrameBytes { get; private set; }

    public int LastRegionCount { get; private set; }

    public string Description => "JPEG";

    public void RequestKeyFrame()
    {
        _keyFrame = true;
        _differ.RequestKeyFrame();
    }

    /// <summary>Repaints the whole picture without marking it a key frame.</summary>
    public void RequestRefresh() => _differ.RequestKeyFrame();

    public ReadOnlyMemory<byte> Encode(in CapturedFrame frame, byte monitorIndex, bool privacyMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var regions = _differ.ComputeDirtyRegions(frame, out _);
        LastRegionCount = regions.Count;
        // Nothing changed, so nothing is sent.
        if (regions.Count == 0)
        {
            LastFrameBytes = 0;
            return ReadOnlyMemory<byte>.Empty;
        }

        try
        {
            EncodeTiles(frame, regions);

            int size = VideoFrameHeader.Size;
            foreach (var tile in _tiles)
            {
                size += VideoTile.HeaderSize + (int)tile.Data.Size;
            }

            if (_output.Length < size)
            {
                _output = new byte[Math.Max(size, _output.Length * 2)];
            }

            var flags = _keyFrame ? VideoFrameFlags.KeyFrame : VideoFrameFlags.None;
            if (privacyMode) flags |= VideoFrameFlags.PrivacyModeActive;
            _keyFrame = false;

            new VideoFrameHeader
            {
                Codec = VideoCodec.Jpeg,
                Flags = flags,
                MonitorIndex = monitorIndex,
                // The picture keeps its captured size; a downscaled tile is stretched back into its
                // rectangle by the viewer.
                Width = (ushort)frame.Width,
                Height = (ushort)frame.Height,
                Sequence = ++_sequence,
                CaptureTimestampUnixMs = frame.TimestampUnixMs,
                TileCount = (ushort)_tiles.Count,
            }.WriteTo(_output);

            int offset = VideoFrameHeader.Size;
            foreach (var (region, data) in _tiles)
            {
                VideoFrameHeader.WriteTileHeader(_output.AsSpan(offset),
                    (ushort)region.X, (ushort)region.Y, (ushort)region.Width, (ushort)region.Height, (int)data.Size);
                offset += VideoTile.HeaderSize;
                data.AsSpan().CopyTo(_output.AsSpan(offset));
                offset += (int)data.Size;
            }

            LastFrameBytes = offset;
            return _output.AsMemory(0, offset);
        }
        finally
        {
            foreach (var tile in _tiles)
            {
                tile.Data.Dispose();
            }
            _tiles.Clear();
        }
    }

    private unsafe void EncodeTiles(in CapturedFrame frame, IReadOnlyList<CaptureRect> regions)
    {
        int step = Math.Max(Settings.Downscale, 1);
        var options = new SKJpegEncoderOptions(
            Math.Clamp(Settings.Quality, 1, 100), SKJpegEncoderDownsample.Downsample420, SKJpegEncoderAlphaOption.Ignore);
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

        fixed (byte* pixels = frame.Pixels)
        {
            // Captures are BGRX; Opaque makes the unused byte irrelevant.
            var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using var whole = new SKPixmap(info, (IntPtr)pixels, frame.Stride);

            foreach (var region in regions)
            {
                using var part = whole.ExtractSubset(SKRectI.Create(region.X, region.Y, region.Width, region.Height));
                SKData? data;
                if (part is null)
                {
                    data = null;
                }
                else if (step == 1)
                {
                    data = part.Encode(options);
                }
                else
                {
                    var scaledInfo = new SKImageInfo(
                        Math.Max(region.Width / step, 1), Math.Max(region.Height / step, 1), SKColorType.Bgra8888, SKAlphaType.Opaque);
                    using var scaled = new SKBitmap(scaledInfo);
                    using var target = scaled.PeekPixels();
                    data = part.ScalePixels(target, sampling) ? target.Encode(options) : null;
                }

                // A tile Skia cannot encode is left out; the next refresh paints it.
                if (data is not null)
                {
                    _tiles.Add((region, data));
                }
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
