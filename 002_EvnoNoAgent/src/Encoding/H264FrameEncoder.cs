using System.Buffers;
using System.Diagnostics;
using System.Runtime.Versioning;
using EvnoNo.Agent.Capture;
using EvnoNo.Agent.Encoding.MediaFoundation;
using EvnoNo.Protocol.Messages;

namespace EvnoNo.Agent.Encoding;

/// <summary>
/// The H.264 half of the encoder. One coded frame of the whole picture whenever anything changed,
/// and every P-frame is correct for what the viewer displays, because H.264 refs the previous
/// *decoded* frame, not our tile memory.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class H264FrameEncoder : IVideoEncoder
{
    /// <summary>
    /// Compared against the running average of encode time, not a single frame, so one slow frame
    /// never triggers the switch to hardware.
    /// </summary>
    private const double SlowFrameMs = 25; // sustained beyond this and we move to hardware
    private readonly TileDiffer _differ = new();
    /// <summary>
    /// Reused for every frame; the memory returned by Encode is only valid until the next call
    /// clears it.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _output = new(512 * 1024);
    private readonly Stopwatch _timer = new();
    private MfH264Encoder? _encoder;
    private FrameEncoder? _fallback;
    private int _width;
    private int _height;
    private int _bitrate;
    private int _fps;
    private bool _preferHardware;
    private EncoderSettings _settings = new();
    private byte[] _nv12 = Array.Empty<byte>();
    /// <summary>
    /// Starts true so the first frame from any new or restarted encoder is a keyframe the viewer
    /// can decode from.
    /// </summary>
    private bool _keyFrame = true;
    private bool _refresh;
    private uint _sequence;

    // Timing drives the hardware fallback; a slow running average means "software is at its limit".
    private double _averageMs;
    private int _measured;
    private bool _disposed;

    public EncoderSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;        // applies from the next frame — same contract as the JPEG encoder
            if (_fallback is not null) _fallback.Settings = value;
        }
    }

    public int LastFrameBytes { get; private set; }

    public int LastRegionCount { get; private set; }

    public string Description => _fallback is null
        ? (_encoder is null ? "H.264" : $"H.264 ({_encoder.Name})")
        : "JPEG";

    public string? FailureReason { get; private set; }

    public void RequestKeyFrame()
    {
        _keyFrame = true;
        _fallback?.RequestKeyFrame();
    }

    public void RequestRefresh()
    {
        _refresh = true;
        _fallback?.RequestRefresh();
    }

    public ReadOnlyMemory<byte> Encode(in CapturedFrame frame, byte monitorIndex, bool privacyMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The fallback owns dirty detection, so a mid-session handover is seamless.
        if (_fallback is not null) return _fallback.Encode(frame, monitorIndex, privacyMode);

        try
        {
            return EncodeH264(frame, monitorIndex, privacyMode);
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                    or InvalidOperationException
                                    or ArgumentException
                                    or System.Runtime.InteropServices.COMException)
        {
            // No encoder and software refused→ the safety net, never a hard failure.
            FailureReason = ex.Message;
            // Only these exception types trigger the switch to JPEG; any other exception reaches
            // the caller.
            _encoder?.Dispose();
            _encoder = null;
            _fallback = new FrameEncoder { Settings = _settings };
            // The viewer was decoding H.264, so the JPEG stream has to start from a full picture.
            _fallback.RequestKeyFrame();
            return _fallback.Encode(frame, monitorIndex, privacyMode);
        }
    }

    private unsafe ReadOnlyMemory<byte> EncodeH264(in CapturedFrame frame, byte monitorIndex,
        bool privacyMode)
    {
        // A keyframe or refresh marks every tile dirty: a keyframe with zero dirty regions would
        // never be sent, and the viewer would stall waiting for it.
        if (_keyFrame || _refresh) _differ.RequestKeyFrame();

        IReadOnlyList<CaptureRect> regions = _differ.ComputeDirtyRegions(frame, out _);
        LastRegionCount = regions.Count;
        // Nothing changed, so no frame is sent and the encoder receives no input.
        if (regions.Count == 0)
        {
            LastFrameBytes = 0;
            return ReadOnlyMemory<byte>.Empty;
        }

        // Downscale → NV12, in one pass. Full resolution when Downscale is 1.
        int step = Math.Max(_settings.Downscale, 1);
        // Rounded down to even because NV12 needs even dimensions, e.g. 1366 wide at step 2 gives
        // 683, which becomes 682.
        int width = (frame.Width / step) & ~1;
        int height = (frame.Height / step) & ~1;
        int bitrate = BitrateFor(width, height, _settings);

        // A quality, frame-rate or resolution change recreates the encoder.
        if (_encoder is null || width != _width || height != _height || bitrate != _bitrate
            || Math.Clamp(_settings.TargetFps, 5, 60) != _fps)
        {
            Restart(width, height, bitrate);
        }
        Nv12.FromBgra(frame.Pixels, frame.Stride, step, _nv12, width, height);

        _timer.Restart();
        // The encoder may hold a frame back and return null. _keyFrame stays set until a keyframe
        // actually comes out.
        byte[]? nals = _encoder!.Encode(_nv12, _keyFrame);
        double elapsed = _timer.Elapsed.TotalMilliseconds;
        Measure(elapsed);

        // A refresh only needs the full dirty mark above, which has already been applied, so it is
        // cleared even when no output came back.
        _refresh = false;
        if (nals is null)
        {
            LastFrameBytes = 0;
            return ReadOnlyMemory<byte>.Empty;
        }

        // Read from the NAL output rather than from _keyFrame, because the encoder can emit a
        // keyframe on its own.
        bool keyframe = H264Nal.IsKeyFrame(nals);
        if (keyframe) _keyFrame = false;

        _output.Clear();
        var flags = keyframe ? VideoFrameFlags.KeyFrame : VideoFrameFlags.None;
        if (privacyMode) flags |= VideoFrameFlags.PrivacyModeActive;

        var header = new VideoFrameHeader
        {
            Codec = VideoCodec.H264,
            Flags = flags,
            MonitorIndex = monitorIndex,
            Width = (ushort)width,                    // encoded dimensions
            Height = (ushort)height,
            Sequence = ++_sequence,
            CaptureTimestampUnixMs = frame.TimestampUnixMs,
            TileCount = 1,                            // one access unit per frame
        };
        // The header is 22 bytes and the tile header after it is 12; these sizes have to match the
        // viewer's parser.
        header.WriteTo(_output.GetSpan(22));
        _output.Advance(22);

        // Same framing as JPEG, so the viewer reads one format. (0,0,width,height) is just "the whole
        // decodable picture".
        VideoFrameHeader.WriteTileHeader(_output.GetSpan(12),
            0, 0, (ushort)width, (ushort)height, nals.Length);
        _output.Advance(12);

        _output.Write(nals);
        LastFrameBytes = _output.WrittenCount;
        return _output.WrittenMemory;
    }

    private void Restart(int width, int height, int bitrate)
    {
        _encoder?.Dispose();
        _encoder = null;

        string? reason;
        // The frame rate is clamped to 5–60 before it reaches the encoder, whatever the settings
        // hold.
        _encoder = MfH264Encoder.TryCreate(width, height, Math.Clamp(_settings.TargetFps, 5, 60),
                       bitrate, _preferHardware, out reason)
                   // Hardware refused (no MFT for the format) → software, then let the caller decide.
                   ?? (_preferHardware ? MfH264Encoder.TryCreate(width, height,
                           Math.Clamp(_settings.TargetFps, 5, 60), bitrate, false, out reason) : null)
                   ?? throw new InvalidOperationException(reason ?? "No H.264 encoder.");

        _width = width;
        _height = height;
        _bitrate = bitrate;
        _fps = Math.Clamp(_settings.TargetFps, 5, 60);
        // Sized for the encoded dimensions, so it must be reallocated whenever width or height
        // changes.
        _nv12 = new byte[Nv12.Size(width, height)];
        _keyFrame = true;
        // Timing starts again so the new encoder is judged only on its own frames.
        _averageMs = 0;
        _measured = 0;
    }

    private void Measure(double milliseconds)
    {
        _measured++;
        // This is a true mean for the first 30 frames, then an exponential average weighted 1/30
        // per frame.
        _averageMs += (milliseconds - _averageMs) / Math.Min(_measured, 30);

        // Adaptive fallback: software that cannot hold the frame rate gets replaced, once, with hardware.
        if (_measured >= 30 && _averageMs > SlowFrameMs && _encoder is { IsHardware: false } && !_preferHardware)
        {
            _preferHardware = true;
            _encoder.Dispose();
            _encoder = null; // recreated on the next frame, now hardware-preferring
        }
    }

    /// <summary>
    /// A bit rate that means the same thing at every resolution — bits per megapixel, scaled by the
    /// frame rate relative to 30 fps.
    /// </summary>
    public static int BitrateFor(int width, int height, EncoderSettings settings)
    {
        double megapixels = width * height / 1_000_000.0;
        // These values are bits per second per megapixel. For example 1920×1080 (2.07 MP) at
        // quality 70 and 30 fps gives about 7.26 Mbit/s.
        int bitsPerPixel = settings.Quality switch { >= 85 => 5_500_000, >= 70 => 3_500_000, >= 55 => 2_500_000, _ => 1_200_000 };
        double fpsScale = Math.Clamp(settings.TargetFps / 30.0, 0.5, 2.0);
        // The result is clamped to 0.4–40 Mbit/s, so tiny or huge frames stay inside limits an
        // encoder accepts.
        return (int)Math.Clamp(megapixels * bitsPerPixel * fpsScale, 400_000, 40_000_000);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _encoder?.Dispose();
        _fallback?.Dispose();
    }
}
