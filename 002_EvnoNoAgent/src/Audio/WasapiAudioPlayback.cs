using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.Wave;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// The remote machine's sound on this machine's default speakers, through WASAPI in shared mode.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WasapiAudioPlayback : IAudioPlayback
{
    private readonly BufferedWaveProvider _buffer = new(new WaveFormat(AudioFactory.SampleRate, 16, AudioFactory.Channels), TimeSpan.FromSeconds(1))
    {
        // A late network burst drops sound rather than letting the delay grow.
        DiscardOnBufferOverflow = true,
    };
    private readonly WasapiPlayer _player = new WasapiPlayerBuilder().WithSharedMode().WithLatency(60).Build();
    private int _volume = 100;

    public WasapiAudioPlayback()
    {
        _player.Init(_buffer);
    }

    public int Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 100);
            _player.Volume = _volume / 100f;
        }
    }

    public void Start() => _player.Play();

    public void Stop() => _player.Stop();

    public void Write(ReadOnlySpan<short> pcm) => _buffer.AddSamples(MemoryMarshal.AsBytes(pcm));

    public void Dispose() => _player.Dispose();
}
