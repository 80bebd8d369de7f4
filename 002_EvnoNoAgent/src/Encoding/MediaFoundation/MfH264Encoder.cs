using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace EvnoNo.Agent.Encoding.MediaFoundation;

/// <summary>
/// H.264 encoder through a Media Foundation MFT. With <c>allowHardware</c> the
/// MFT list is walked hardware first and hardware MFTs are opened
/// <b>asynchronously</b> (event model). A hardware MFT that cannot open is
/// skipped, never fatal: the software encoder is the floor.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MfH264Encoder : IDisposable
{
    /// <summary>
    /// GetEvent flag that returns at once with MF_E_NO_EVENTS_AVAILABLE instead of blocking when
    /// the queue is empty.
    /// </summary>
    const int EventNoWait = 1;
    /// <summary>
    /// Output stream flags: when either is set the MFT allocates output samples itself, so
    /// TakeOutput passes no sample of its own.
    /// </summary>
    const int ProvidesSamples = 0x100;
    const int CanProvideSamples = 0x200;
    const int NoEventsAvailable = unchecked((int)0xC00D3E80);   // MF_E_NO_EVENTS_AVAILABLE

    // Trace switch for probing unfamiliar encoders: print every queued event.
    static readonly bool Trace = Environment.GetEnvironmentVariable("EVNONO_MF_TRACE") == "1";

    readonly IMFTransform _transform;
    readonly IMFMediaEventGenerator? _events;
    readonly bool _providesSamples;
    readonly int _outputSize;
    readonly long _frameDuration;   // 100 ns per frame at the configured rate.
    int _needInput;
    long _time;
    byte[]? _sequenceHeader;
    bool _disposed;

    MfH264Encoder(IMFTransform transform, string name, bool hardware, int fps)
    {
        _transform = transform;
        Name = name;
        IsHardware = hardware;
        // Duration in 100 ns units, e.g. 30 fps gives 333,333; fps of zero or below is clamped to
        // 1 to avoid dividing by zero.
        _frameDuration = 10_000_000 / Math.Max(fps, 1);
        // Only hardware MFTs run the async event model.
        if (hardware)
            _events = transform.QueryInterfaceOrNull<IMFMediaEventGenerator>();

        var info = transform.GetOutputStreamInfo(0);
        // The output buffer is never smaller than 1 MiB.
        _providesSamples = (info.Flags & (ProvidesSamples | CanProvideSamples)) != 0;
        // The MFT may report a size of zero for compressed output, so the floor keeps
        // caller-allocated samples usable.
        _outputSize = Math.Max((int)info.Size, 1024 * 1024);
    }

    public string Name { get; }
    public bool IsHardware { get; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Open an encoder for this size, or null with the reason.</summary>
    public static MfH264Encoder? TryCreate(int width, int height, int fps, int bitrate,
                                           bool allowHardware, out string? error)
    {
        error = null;
        try { Mf.EnsureStarted(); }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                     or DllNotFoundException
                                     or EntryPointNotFoundException)
        { error = "Media Foundation yok: " + ex.Message; return null; }

        // Hardware candidates are added first so they are tried before the synchronous software
        // MFTs.
        var candidates = new List<(IMFActivate activate, bool hardware)>();
        if (allowHardware)
            candidates.AddRange(Mf.Enumerate(
                    TransformCategoryGuids.VideoEncoder,
                    EnumFlag.Hardware | EnumFlag.SortAndFilter,
                    VideoFormatGuids.NV12, VideoFormatGuids.H264)
                .Select(a => (a, true)));
        candidates.AddRange(Mf.Enumerate(
                TransformCategoryGuids.VideoEncoder,
                EnumFlag.SyncMft | EnumFlag.SortAndFilter,
                VideoFormatGuids.NV12, VideoFormatGuids.H264)
            .Select(a => (a, false)));

        MfH264Encoder? result = null;
        var failures = new List<string>();
        foreach (var (activate, hardware) in candidates)
        {
            // Once an encoder is open, the remaining activations are only released, not tried.
            if (result is not null) { activate.Dispose(); continue; }
            var name = Mf.FriendlyName(activate);
            IMFTransform? transform = null;
            MfH264Encoder? e = null;
            try
            {
                transform = activate.ActivateObject<IMFTransform>();
                e = new MfH264Encoder(Configure(transform, width, height, fps,
                                                   bitrate, hardware), name, hardware, fps)
                    { Width = width, Height = height };
                e.Start();
                result = e;
                // Clearing the local keeps the catch path from disposing a transform the encoder
                // now holds.
                transform = null;   // ownership moved to the encoder
            }
            catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                         or InvalidOperationException)
            {
                failures.Add($"{name}: {ex.Message}");
                // An encoder that failed to start releases its event generator along with the
                // transform.
                if (e is not null) e.Dispose(); else transform?.Dispose();
                // Shutting the activation down releases a half-opened MFT; a failure here is
                // ignored so the next candidate is still tried.
                try { activate.ShutdownObject(); } catch (SharpGen.Runtime.SharpGenException) { }
            }
            activate.Dispose();
        }

        if (result is null)
            error = failures.Count == 0
                ? "H.264 kodlayıcı bulunamadı."
                : string.Join("; ", failures);
        return result;
    }

    // Setup order: MFT attributes (async unlock for hardware, low latency),
    // codec properties through ICodecAPI, then the output type and the input
    // type. Rate control, bit rate, B-frames, keyframe interval and quality
    // are best effort only: a property one vendor rejects must not fail the open.
    static IMFTransform Configure(IMFTransform transform, int width, int height,
                                  int fps, int bitrate, bool hardware)
    {
        using (var attrs = transform.Attributes)
        {
            if (hardware)
                attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
            attrs.Set(Mf.LowLatency, 1u);
        }

        // Low-latency mode must succeed; the settings after it may be refused without failing the
        // open.
        Mf.SetCodecValue(transform, Mf.CodecLowLatencyMode, 1, throwOnError: true);
        Mf.SetCodecValue(transform, Mf.CodecRateControlMode, 0, throwOnError: false);      // CBR
        Mf.SetCodecValue(transform, Mf.CodecMeanBitRate, (uint)bitrate, throwOnError: false);
        Mf.SetCodecValue(transform, Mf.CodecBPictureCount, 0, throwOnError: false);
        // Keyframe interval of 60 seconds of frames, e.g. 1800 at 30 fps; keyframes are otherwise
        // requested per frame through Encode.
        Mf.SetCodecValue(transform, Mf.CodecGopSize, (uint)(fps * 60), throwOnError: false);
        Mf.SetCodecValue(transform, Mf.CodecQualityVsSpeed, 50, throwOnError: false);

        using (var media = MediaFactory.MFCreateMediaType())
        {
            media.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            media.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            media.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            media.Set(MediaTypeAttributeKeys.FrameSize, Mf.Pack((uint)width, (uint)height));
            media.Set(MediaTypeAttributeKeys.FrameRate, Mf.Pack((uint)fps, 1u));
            media.Set(MediaTypeAttributeKeys.PixelAspectRatio, Mf.Pack(1u, 1u));
            media.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            media.Set(Mf.Mpeg2Profile, 77u);          // Main profile.
            // The output type is set before the input type, since encoders validate input against
            // the chosen output.
            transform.SetOutputType(0, media, 0);
        }

        using (var media = MediaFactory.MFCreateMediaType())
        {
            media.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            media.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            media.Set(MediaTypeAttributeKeys.FrameSize, Mf.Pack((uint)width, (uint)height));
            media.Set(MediaTypeAttributeKeys.FrameRate, Mf.Pack((uint)fps, 1u));
            media.Set(MediaTypeAttributeKeys.PixelAspectRatio, Mf.Pack(1u, 1u));
            media.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            transform.SetInputType(0, media, 0);
        }

        return transform;
    }

    void Start()
    {
        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
        try
        {
            using var current = _transform.GetOutputCurrentType(0);
            // Some encoders expose no sequence header here; Finish then leaves keyframes
            // unchanged.
            _sequenceHeader = current.GetBlob(Mf.MpegSequenceHeader);
        }
        catch (SharpGen.Runtime.SharpGenException) { }
    }

    /// <summary>One NV12 frame in, one Annex-B access unit out (null until the
    /// encoder releases one — an async MFT may swallow a frame while waiting
    /// for its bit rate to settle, that is normal).</summary>
    public byte[]? Encode(ReadOnlySpan<byte> nv12, bool keyFrame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Mf.EnsureStarted();
        if (keyFrame)
            Mf.SetCodecValue(_transform, Mf.CodecForceKeyFrame, 1, throwOnError: false);

        using var sample = Mf.CreateSample(nv12, _time, _frameDuration);
        // Timestamps advance by one frame duration per call regardless of the real capture
        // interval.
        _time += _frameDuration;
        return _events is null ? EncodeSync(sample) : EncodeAsync(sample);
    }

    /// <summary>Synchronous MFT (the software H.264 encoder).</summary>
    byte[]? EncodeSync(IMFSample sample)
    {
        _transform.ProcessInput(0, sample, 0);
        return Drain();
    }

    /// <summary>
    /// Event-driven MFT: METransformNeedInput counts are honoured, every
    /// METransformHaveOutput is pulled — but only until this frame's output is
    /// out, so the caller is not held up by queued-up extra events.
    /// </summary>
    byte[]? EncodeAsync(IMFSample sample)
    {
        var output = new List<byte>();
        int outputsBefore = 0;
        // Waits up to 100 ms for the MFT to ask for input, collecting any output that arrives
        // meanwhile.
        PumpEvents(TimeSpan.FromMilliseconds(100), output, () => _needInput > 0);
        // With no NeedInput event within the timeout the frame is dropped and null may be
        // returned.
        if (_needInput > 0)
        {
            _needInput--;
            _transform.ProcessInput(0, sample, 0);
            outputsBefore = output.Count;
            // Waits at most 40 ms, stopping as soon as any new output has been appended.
            PumpEvents(TimeSpan.FromMilliseconds(40), output, () => output.Count > outputsBefore);
        }
        return output.Count == 0 ? null : Finish(output.ToArray());
    }

    void PumpEvents(TimeSpan timeout, List<byte> output, Func<bool> until)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            // Every queued event is consumed before the stop condition is checked, so the queue is
            // drained each pass.
            if (TryGetEvent(out var type))
            {
                if (type == MediaEventTypes.TransformNeedInput)
                    _needInput++;
                else if (type == MediaEventTypes.TransformHaveOutput)
                {
                    var chunk = TakeOutput();
                    if (chunk is not null)
                        output.AddRange(chunk);
                }
                continue;
            }
            if (until() || sw.Elapsed >= timeout)
                break;
            // Sleeps briefly between polls since GetEvent is called in non-blocking mode.
            Thread.Sleep(1);
        }
    }

    bool TryGetEvent(out MediaEventTypes type)
    {
        type = 0;
        try
        {
            using var ev = _events!.GetEvent(EventNoWait);
            type = ev.EventType;
            if (Trace)
                Console.WriteLine($"[mf] event {type} status 0x{ev.Status.Code:X8}");
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException e)
        {
            // An empty queue is the normal case and is not traced.
            if (Trace && e.ResultCode.Code != NoEventsAvailable)
                Console.WriteLine($"[mf] GetEvent: 0x{e.ResultCode.Code:X8} {e.Message}");
            return false;   // MF_E_NO_EVENTS_AVAILABLE: queue empty right now.
        }
    }

    /// <summary>Sync MFTs: pull until the MFT asks for more input.</summary>
    byte[]? Drain()
    {
        var output = new List<byte>();
        while (true)
        {
            var chunk = TakeOutput();
            if (chunk is null)
                break;
            output.AddRange(chunk);
        }
        return output.Count == 0 ? null : Finish(output.ToArray());
    }

    byte[]? TakeOutput()
    {
        var buffer = new OutputDataBuffer
        {
            StreamID = 0,
            Sample = _providesSamples ? null : Mf.CreateEmptySample(_outputSize),
        };
        try
        {
            Result hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1,
                                                 ref buffer, out _);
            // Need-more-input ends the pull loop in Drain.
            if (hr.Code == ResultCode.TransformNeedMoreInput.Code)
                return null;
            if (hr.Code == ResultCode.TransformStreamChange.Code)
            {
                // The MFT picked a new format; adopt it and keep going.
                using var again = _transform.GetOutputAvailableType(0, 0);
                _transform.SetOutputType(0, again, 0);
                // The new format may carry new parameter sets; without one the old header stays.
                try { _sequenceHeader = again.GetBlob(Mf.MpegSequenceHeader); }
                catch (SharpGen.Runtime.SharpGenException) { }
                // The output held back by the change is pulled now: an async MFT sends no second
                // have-output event for it.
                return TakeOutput();
            }
            hr.CheckError();
            return buffer.Sample is null ? null : Mf.ReadSample(buffer.Sample);
        }
        finally
        {
            // The sample and event collection are released whether or not ProcessOutput succeeded.
            buffer.Sample?.Dispose();
            buffer.Events?.Dispose();
        }
    }

    /// <summary>
    /// The sequence header (SPS/PPS) is prepended to every keyframe that
    /// carries no parameter sets of its own, so each keyframe can start
    /// decoding on its own.
    /// </summary>
    byte[] Finish(byte[] annexB)
    {
        var header = _sequenceHeader;
        // Prepended only when a header exists, the unit contains an IDR slice and no SPS of its
        // own.
        if (header is { Length: > 0 } && H264Nal.IsKeyFrame(annexB)
            && !H264Nal.HasParameterSets(annexB))
        {
            var merged = new byte[header.Length + annexB.Length];
            ReadOnlySpan<byte> h = header, a = annexB;
            int o = 0;
            h.CopyTo(merged.AsSpan(o, h.Length)); o += h.Length;
            a.CopyTo(merged.AsSpan(o, a.Length));
            return merged;
        }
        return annexB;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            // End-of-stream messages are best effort; shutdown and release still run if they fail.
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, 0);
            _transform.ProcessMessage(TMessageType.NotifyEndStreaming, 0);
        }
        catch (SharpGen.Runtime.SharpGenException) { }
        _events?.Dispose();
        // The MFT is shut down before its last reference is dropped.
        try { MediaFactory.MFShutdownObject(_transform); }
        catch (SharpGen.Runtime.SharpGenException) { }
        _transform.Dispose();
    }
}
