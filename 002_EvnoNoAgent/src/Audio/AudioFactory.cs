using System.Runtime.InteropServices;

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

    /// <remarks>
    /// Where the agent has no sound device of its own (not Windows), WAV files stand in for one:
    /// see <see cref="WavFileAudioCapture"/> and <see cref="WavFileAudioPlayback"/>.
    /// </remarks>
    public static bool IsSupported => true;

    /// <summary>Speaker output, or null when this machine has none.</summary>
    public static IAudioPlayback? TryCreatePlayback()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new WavFileAudioPlayback();
        }

        try
        {
            return new WasapiAudioPlayback();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // No output device.
            return null;
        }
    }

    /// <summary>Capture of what this machine plays, or null when it cannot.</summary>
    public static IAudioCapture? TryCreateCapture()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new WavFileAudioCapture(Environment.GetEnvironmentVariable(WavFileAudioCapture.SourceVariable));
        }

        try
        {
            return new WasapiAudioCapture();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // No output device to listen to.
            return null;
        }
    }
}
