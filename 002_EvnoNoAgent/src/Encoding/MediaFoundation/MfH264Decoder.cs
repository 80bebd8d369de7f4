/*
 * Decodes H.264 Annex-B access units into NV12 frames using the first synchronous Media Foundation
 * H.264 decoder transform that both activates and configures. TryCreate walks the enumerated
 * activations, and Configure sets low latency and the H.264 input type, picks an NV12 output, then
 * starts streaming. Decode feeds one sample with a synthetic timestamp and pulls frames until the
 * transform asks for more input. Width, height, stride and output size are shared state:
 * ChooseOutputType refreshes them at open and again on every stream change, and Decode reads them.
 */
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace EvnoNo.Agent.Encoding.MediaFoundation;

/// <summary>
/// H.264 decoder on a synchronous Media Foundation MFT that hands out NV12 frames.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MfH264Decoder : IDisposable
{
    /// <summary>
    /// Output stream flags: if either is set, the transform allocates output samples itself, so
    /// Decode passes a null sample.
    /// </summary>
    const int ProvidesSamples = 0x100;
    const int CanProvideSamples = 0x200;
    /// <summary>
    /// 10,000,000 / 30 ≈ 333,333 ticks of 100 ns each.
    /// </summary>
    const long FrameDuration = 333_333;   // 100 ns units, 30 fps.

    /// <summary>
    /// Null until IsSupported is first read; after that it holds the probe result.
    /// </summary>
    static bool? _supported;

    readonly IMFTransform _transform;
    long _time;
    int _width, _height, _stride, _outputSize;
    bool _providesSamples;
    bool _disposed;

    MfH264Decoder(IMFTransform transform) => _transform = transform;

    /// <summary>True when an H.264 software decoder can be opened on this host.</summary>
    public static bool IsSupported
    {
        get
        {
            if (_supported is { } known)
                return known;
            // A probe open is the actual test.
            var probe = TryCreate(out _);
            // The probe decoder is disposed in the finally block, after its result has been
            // cached.
            try { _supported = probe is not null; return _supported.Value; }
            finally { probe?.Dispose(); }
        }
    }

    /// <summary>Open a decoder, or null with the reason.</summary>
    public static MfH264Decoder? TryCreate(out string? error)
    {
        error = null;
        try
        {
            Mf.EnsureStarted();
            // Only synchronous MFTs are listed, with H.264 input and any output type.
            var activations = Mf.Enumerate(
                TransformCategoryGuids.VideoDecoder,
                EnumFlag.SyncMft | EnumFlag.SortAndFilter,
                VideoFormatGuids.H264, null);
            MfH264Decoder? result = null;
            foreach (var activate in activations)
            {
                // Once one decoder has opened, later activations are only disposed. Each
                // activation is disposed either way.
                if (result is null)
                {
                    try
                    {
                        result = new MfH264Decoder(activate.ActivateObject<IMFTransform>());
                        result.Configure();
                    }
                    catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or InvalidOperationException)
                    { error = ex.Message; result?.Dispose(); result = null; }
                }
                activate.Dispose();
            }
            // The fallback message is used only when no candidate produced an error of its own.
            error ??= result is null ? "H.264 çözücü bulunamadı." : null;
            return result;
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                     or DllNotFoundException or EntryPointNotFoundException)
        {
            // Reached when Media Foundation cannot start or enumerate, including a missing DLL or
            // entry point.
            error = ex.Message;
            return null;
        }
    }

    void Configure()
    {
        using (var attrs = _transform.Attributes)
            attrs.Set(Mf.LowLatency, 1u);          // emit frames as they decode
        // throwOnError makes a decoder that rejects low-latency mode fail the open, so TryCreate
        // moves on to the next candidate.
        Mf.SetCodecValue(_transform, Mf.CodecLowLatencyMode, 1, throwOnError: true);

        // The input type omits frame size, so the output size is learned from the stream through
        // the output type.
        using (var t = MediaFactory.MFCreateMediaType())
        {
            t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _transform.SetInputType(0, t, 0);
        }
        ChooseOutputType();
        // These start messages must follow SetInputType and SetOutputType.
        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    /// <summary>Pick NV12 out of the offered output types.</summary>
    void ChooseOutputType()
    {
        // GetOutputAvailableType throws once the index runs past the offered list. That exception
        // becomes InvalidOperationException, which TryCreate catches.
        for (int i = 0; ; i++)
        {
            IMFMediaType offered;
            try { offered = _transform.GetOutputAvailableType(0, i); }
            catch (SharpGen.Runtime.SharpGenException)
            { throw new InvalidOperationException("The decoder offers no NV12 output."); }
            using (offered)
            {
                if (offered.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
                    continue;
                _transform.SetOutputType(0, offered, 0);
            }
            break;
        }

        using var current = _transform.GetOutputCurrentType(0);
        try
        {
            // FrameSize packs width into the high 32 bits and height into the low 32 bits. For
            // example, 1920×1080 reads back as (1920 << 32) | 1080.
            var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            _width = (int)(size >> 32);
            _height = (int)(size & 0xFFFFFFFF);
        }
        catch (SharpGen.Runtime.SharpGenException) { _width = _height = 0; }
        // If the type has no default stride, rows are assumed to be exactly width bytes.
        try { _stride = (int)current.GetUInt32(Mf.DefaultStride); }
        catch (SharpGen.Runtime.SharpGenException) { _stride = _width; }

        var info = _transform.GetOutputStreamInfo(0);
        _providesSamples = (info.Flags & (ProvidesSamples | CanProvideSamples)) != 0;
        _outputSize = info.Size;
    }

    /// <summary>
    /// Push one Annex-B access unit and hand every frame it yields to
    /// <paramref name="onFrame"/> as NV12 (pitch, dimensions). Returns how many
    /// frames came out; the call never blocks beyond the transform's own work.
    /// </summary>
    public unsafe int Decode(ReadOnlySpan<byte> annexB, NvFrameCallback onFrame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Mf.EnsureStarted();
        {
            using var sample = Mf.CreateSample(annexB, _time, FrameDuration);
            _time += FrameDuration;
            _transform.ProcessInput(0, sample, 0);
        }

        int frames = 0;
        while (true)
        {
            // A caller-supplied sample is at least 16×16 in size, so the buffer is never
            // zero-sized before the dimensions are known.
            var buffer = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = _providesSamples ? null : Mf.CreateEmptySample(
                    Math.Max(_outputSize, Nv12.Size(Math.Max(_stride, 16), Math.Max(_height, 16)))),
            };
            try
            {
                Result hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1,
                                                     ref buffer, out _);
                if (hr.Code == ResultCode.TransformNeedMoreInput.Code)
                    return frames;
                // On a stream change, NV12 is picked again and the dimensions refreshed. The pull
                // is then retried with a fresh buffer.
                if (hr.Code == ResultCode.TransformStreamChange.Code)
                {
                    ChooseOutputType();
                    continue;
                }
                hr.CheckError();
                if (buffer.Sample is null)
                    continue;

                using var contiguous = buffer.Sample.ConvertToContiguousBuffer();
                contiguous.Lock(out var data, out _, out var length);
                try
                {
                    // NV12: full-height luma plane then a half-height
                    // interleaved chroma plane, both at the MFT's pitch.
                    int pitch = _stride > 0 ? _stride : _width;
                    // continue still runs the Unlock and sample-disposal finally blocks, and the
                    // frame is not counted.
                    if (pitch <= 0 || length <= 0)
                        continue;
                    // NV12 holds rows × pitch × 3/2 bytes, so rows = length × 2/3 / pitch. For
                    // example, pitch 1920 and length 3,133,440 give 1088 rows, while _height may
                    // be 1080. pitch × aligned is therefore where the luma rows end.
                    int aligned = length * 2 / 3 / pitch;   // aligned luma rows
                    onFrame(new ReadOnlySpan<byte>((void*)data, length), pitch, pitch * aligned, _width, _height);
                    frames++;
                }
                finally
                {
                    contiguous.Unlock();
                }
            }
            finally
            {
                // Every sample is disposed on each pass, whether it came from this code or from
                // the transform.
                buffer.Sample?.Dispose();
                buffer.Events?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so a second Dispose call returns immediately.
        _disposed = true;
        try
        {
            // Errors from the end-of-stream messages are ignored, so the transform is still
            // released.
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, 0);
            _transform.ProcessMessage(TMessageType.NotifyEndStreaming, 0);
        }
        catch (SharpGen.Runtime.SharpGenException) { }
        _transform.Dispose();
    }
}
