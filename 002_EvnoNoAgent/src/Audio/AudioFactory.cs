namespace EvnoNo.Agent.Audio;

/// <summary>
/// The sound devices of this machine. Where there are none, <see cref="IsSupported"/> is false and
/// sessions run without audio.
/// </summary>
public static class AudioFactory
{
    /// <summary>Sample rate of every PCM buffer and Opus packet in a session.</summary>
    public const int SampleRate = 48000;

    public const int Channels = 2;

    /// <summary>Samples per channel in one 20 ms Opus frame.</summary>
    public const int FrameSamples = SampleRate / 50;

    public static bool IsSupported => false;

    /// <summary>Speaker output, or null when this machine has none.</summary>
    public static IAudioPlayback? TryCreatePlayback()
    {
        return null;
    }

    /// <summary>Capture of what this machine plays, or null when it cannot.</summary>
    public static IAudioCapture? TryCreateCapture()
    {
        return null;
    }
}
