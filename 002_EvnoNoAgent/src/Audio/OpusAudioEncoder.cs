using Concentus;
using Concentus.Enums;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// The host's half of <see cref="OpusAudioDecoder"/>: one frame of captured PCM in, one Opus
/// packet out.
/// </summary>
public sealed class OpusAudioEncoder : IDisposable
{
    /// <summary>Opus never needs more than this for one packet.</summary>
    private const int MaxPacketBytes = 4000;

    private readonly IOpusEncoder _encoder;
    private readonly byte[] _packet = new byte[MaxPacketBytes];

    public OpusAudioEncoder(int bitrate = 96_000)
    {
        _encoder = OpusCodecFactory.CreateEncoder(AudioFactory.SampleRate, AudioFactory.Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrate;
    }

    /// <summary>
    /// Encodes <see cref="AudioFactory.FrameSamples"/> samples per channel of interleaved PCM. The
    /// memory returned is valid until the next call.
    /// </summary>
    public ReadOnlyMemory<byte> Encode(ReadOnlySpan<short> pcm)
    {
        int length = _encoder.Encode(pcm, AudioFactory.FrameSamples, _packet, _packet.Length);
        return _packet.AsMemory(0, Math.Max(length, 0));
    }

    public void Dispose() => (_encoder as IDisposable)?.Dispose();
}
