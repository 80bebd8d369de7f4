using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// What this machine plays, from WASAPI loopback on the default speakers. Windows converts the mix
/// to 16-bit stereo at <see cref="AudioFactory.SampleRate"/> Hz; this cuts it into 20 ms frames.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WasapiAudioCapture : IAudioCapture
{
    private readonly WasapiRecorder _recorder = new WasapiRecorderBuilder()
        .WithLoopbackCapture()
        .WithFormat(new WaveFormat(AudioFactory.SampleRate, 16, AudioFactory.Channels))
        .Build();
    private readonly short[] _frame = new short[AudioFactory.FrameSamples * AudioFactory.Channels];
    private int _filled;

    public WasapiAudioCapture()
    {
        _recorder.DataAvailable += OnData;
    }

    public event Action<short[]>? FrameCaptured;

    public void Start() => _recorder.StartRecording();

    public void Stop() => _recorder.StopRecording();

    public void Dispose() => _recorder.Dispose();

    private void OnData(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        var samples = MemoryMarshal.Cast<byte, short>(data);
        while (!samples.IsEmpty)
        {
            var take = Math.Min(samples.Length, _frame.Length - _filled);
            samples[..take].CopyTo(_frame.AsSpan(_filled));
            samples = samples[take..];
            _filled += take;
            if (_filled == _frame.Length)
            {
                FrameCaptured?.Invoke((short[])_frame.Clone());
                _filled = 0;
            }
        }
    }
}
