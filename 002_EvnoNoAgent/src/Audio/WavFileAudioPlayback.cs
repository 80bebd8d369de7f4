// Stands in for the sound device on machines without one the agent can play through (off Windows):
// instead of the speakers, the remote machine's sound goes into a WAV file (playback.wav in the
// app's data folder), written as it arrives.

using System.Buffers.Binary;
using EvnoNo.Agent.Client;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// The viewer's speakers where there is no sound device: what would be played is written to a
/// 16-bit PCM WAV file, whose header is kept up to date so the file can be read at any time.
/// </summary>
public sealed class WavFileAudioPlayback : IAudioPlayback
{
    private const int HeaderBytes = 44;

    private readonly Lock _gate = new();
    private readonly string _path;
    private FileStream? _file;
    private byte[] _buffer = [];

    /// <param name="path">The file to write; null writes playback.wav in the app's data folder.</param>
    public WavFileAudioPlayback(string? path = null)
    {
        _path = path ?? Path.Combine(AgentSettings.DataDirectory, "playback.wav");
    }

    public int Volume { get; set; } = 100;

    public void Start()
    {
        lock (_gate)
        {
            if (_file is not null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _file.Write(Header(0));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _file?.Dispose();
            _file = null;
        }
    }

    public void Write(ReadOnlySpan<short> pcm)
    {
        lock (_gate)
        {
            if (_file is null)
            {
                return;
            }

            if (_buffer.Length < pcm.Length * 2)
            {
                _buffer = new byte[pcm.Length * 2];
            }
            int volume = Math.Clamp(Volume, 0, 100);
            for (int i = 0; i < pcm.Length; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(i * 2), (short)(pcm[i] * volume / 100));
            }

            _file.Seek(0, SeekOrigin.End);
            _file.Write(_buffer, 0, pcm.Length * 2);
            long dataBytes = _file.Length - HeaderBytes;
            _file.Seek(0, SeekOrigin.Begin);
            _file.Write(Header(dataBytes));
            _file.Flush();
        }
    }

    /// <summary>The canonical 44-byte header of a PCM WAV file at the session's format.</summary>
    private static byte[] Header(long dataBytes)
    {
        const int blockAlign = AudioFactory.Channels * 2;
        var header = new byte[HeaderBytes];
        var span = header.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + dataBytes));
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], AudioFactory.Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], AudioFactory.SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], AudioFactory.SampleRate * blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)dataBytes);
        return header;
    }

    public void Dispose() => Stop();
}
