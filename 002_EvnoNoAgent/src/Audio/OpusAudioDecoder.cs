using Concentus;

namespace EvnoNo.Agent.Audio;

/// <summary>
/// Turns the host's Opus packets back into interleaved 16-bit PCM for <see cref="IAudioPlayback"/>.
/// </summary>
public sealed class OpusAudioDecoder : IDisposable
{
    /// <summary>The longest packet Opus allows is 120 ms.</summary>
    private const int MaxFrameSamples = AudioFactory.SampleRate * 120 / 1000;

    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(AudioFactory.SampleRate, AudioFactory.Channels);
    private readonly short[] _pcm = new short[MaxFrameSamples * AudioFactory.Channels];

    /// <summary>
    /// Decodes one packet. Returns how many samples of <paramref name="pcm"/> to play (all channels
    /// counted), 0 when the packet is not Opus. The buffer is reused by the next call.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> packet, out short[] pcm)
    {
        pcm = _pcm;
        if (packet.IsEmpty)
        {
            return 0;
        }

        try
        {
            return _decoder.Decode(packet, _pcm, MaxFrameSamples) * AudioFactory.Channels;
        }
        catch (Exception exception) when (exception is OpusException or ArgumentException or IndexOutOfRangeException)
        {
            // A damaged packet is a moment of silence, not the end of the sound.
            return 0;
        }
    }

    public void Dispose() => (_decoder as IDisposable)?.Dispose();
}
