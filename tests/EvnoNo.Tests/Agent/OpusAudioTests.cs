using EvnoNo.Agent.Audio;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class OpusAudioTests
{
    [Fact]
    public void SoundEncodedByTheHostDecodesToTheSameToneAtTheViewer()
    {
        using var encoder = new OpusAudioEncoder();
        using var decoder = new OpusAudioDecoder();
        var frame = new short[AudioFactory.FrameSamples * AudioFactory.Channels];

        int samples = 0;
        double energy = 0;
        // Only the last frame's energy is kept, after nine frames have gone through the codec.
        for (int n = 0; n < 10; n++)
        {
            // A 1 kHz tone, the same on both channels.
            for (int i = 0; i < AudioFactory.FrameSamples; i++)
            {
                var t = (n * AudioFactory.FrameSamples + i) / (double)AudioFactory.SampleRate;
                // Interleaved stereo: even indexes hold the left channel and odd indexes the
                // right.
                frame[2 * i] = frame[2 * i + 1] = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * t));
            }

            samples = decoder.Decode(encoder.Encode(frame).Span, out var pcm);
            energy = pcm.Take(samples).Average(s => Math.Abs((double)s));
        }

        // Counts interleaved values, two for each sample time.
        Assert.Equal(frame.Length, samples);
        // A sine of amplitude 8000 averages about 5100 in magnitude; silence or noise would not.
        Assert.InRange(energy, 4000, 6000);
        // A packet the decoder cannot read gives 0 samples rather than an exception.
        Assert.Equal(0, decoder.Decode([0xFF, 0xFF], out _));
    }
}
