// Stands in for the sound device on machines without one the agent can capture (off Windows): instead of
// what the machine plays, it plays a WAV file, named by the EVNONO_AUDIO_SOURCE environment
// variable, over and over, and silence when there is none.

using System.Buffers.Binary;
using System.Diagnostics;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// The host's sound source where there is no sound device: 20 ms frames of 16-bit PCM read from a
/// WAV file, at the pace a device would deliver them.
/// </summary>
public sealed class WavFileAudioCapture : IAudioCapture
{
    /// <summary>The environment variable naming the WAV file to play.</summary>
    public const string SourceVariable = "EVNONO_AUDIO_SOURCE";

    private readonly short[] _samples;
    private int _position;
    private CancellationTokenSource? _running;
    private Thread? _thread;

    /// <param name="path">A 16-bit PCM WAV file; null, missing or another format gives silence.</param>
    public WavFileAudioCapture(string? path)
    {
        _samples = path is not null && File.Exists(path) ? Read(path) : [];
    }

    public event Action<short[]>? FrameCaptured;

    public void Start()
    {
        if (_thread is not null)
        {
            return;
        }

        _running = new CancellationTokenSource();
        var token = _running.Token;
        _thread = new Thread(() => Run(token)) { IsBackground = true, Name = "WAV audio source" };
        _thread.Start();
    }

    public void Stop()
    {
        _running?.Cancel();
        _thread?.Join();
        _thread = null;
    }

    private void Run(CancellationToken token)
    {
        // Frames are timed against a clock rather than by sleeping 20 ms each, so late wake-ups do
        // not slow the sound down.
        var clock = Stopwatch.StartNew();
        for (long frame = 0; !token.IsCancellationRequested; frame++)
        {
            var due = frame * 1000 * AudioFactory.FrameSamples / AudioFactory.SampleRate;
            var wait = (int)(due - clock.ElapsedMilliseconds);
            if (wait > 0 && token.WaitHandle.WaitOne(wait))
            {
                return;
            }

            var pcm = new short[AudioFactory.FrameSamples * AudioFactory.Channels];
            for (int i = 0; i < pcm.Length && _samples.Length > 0; i++)
            {
                pcm[i] = _samples[_position];
                _position = (_position + 1) % _samples.Length;
            }
            FrameCaptured?.Invoke(pcm);
        }
    }

    /// <summary>
    /// The file's samples as interleaved PCM at the session's rate and channel count: mono is
    /// doubled, channels past the second are dropped, other rates are resampled linearly.
    /// </summary>
    private static short[] Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        int channels = 0, rate = 0, bits = 0;
        ReadOnlySpan<byte> data = default;
        // Chunks follow the 12-byte RIFF/WAVE header, each an id, a length and a padded body.
        for (int offset = 12; offset + 8 <= bytes.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            int length = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4)), (uint)(bytes.Length - offset - 8));
            var body = bytes.AsSpan(offset + 8, length);
            if (id == "fmt ")
            {
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
            }
            else if (id == "data")
            {
                data = body;
            }
            offset += 8 + length + (length & 1);
        }

        // Anything but 16-bit PCM plays as silence, like no file at all.
        if (bits != 16 || channels == 0 || rate <= 0)
        {
            return [];
        }

        int frames = data.Length / 2 / channels;
        long outFrames = (long)frames * AudioFactory.SampleRate / rate;
        var samples = new short[outFrames * AudioFactory.Channels];
        for (long i = 0; i < outFrames; i++)
        {
            double at = (double)i * rate / AudioFactory.SampleRate;
            int first = (int)at;
            int second = Math.Min(first + 1, frames - 1);
            double weight = at - first;
            for (int channel = 0; channel < AudioFactory.Channels; channel++)
            {
                int source = Math.Min(channel, channels - 1);
                short a = BinaryPrimitives.ReadInt16LittleEndian(data[((first * channels + source) * 2)..]);
                short b = BinaryPrimitives.ReadInt16LittleEndian(data[((second * channels + source) * 2)..]);
                samples[i * AudioFactory.Channels + channel] = (short)Math.Round(a + (b - a) * weight);
            }
        }
        return samples;
    }

    public void Dispose() => Stop();
}
