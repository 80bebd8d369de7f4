namespace EvnoNo.Agent.Audio;

/// <summary>
/// What this machine is playing, captured for the viewer: interleaved 16-bit PCM at
/// <see cref="AudioFactory.SampleRate"/> Hz, <see cref="AudioFactory.Channels"/> channels.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>
    /// Raised with one frame of <see cref="AudioFactory.FrameSamples"/> samples per channel
    /// (interleaved), on the capture's own thread. The array is the handler's to keep.
    /// </summary>
    event Action<short[]>? FrameCaptured;

    void Start();

    void Stop();
}
