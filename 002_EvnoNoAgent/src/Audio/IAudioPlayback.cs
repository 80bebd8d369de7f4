namespace EvnoNo.Agent.Audio;

/// <summary>
/// Speaker output for the remote machine's sound: interleaved 16-bit PCM at
/// <see cref="AudioFactory.SampleRate"/> Hz, <see cref="AudioFactory.Channels"/> channels.
/// </summary>
public interface IAudioPlayback : IDisposable
{
    /// <summary>Playback volume, 0-100.</summary>
    int Volume { get; set; }

    void Start();

    void Stop();

    /// <summary>Queues interleaved samples for playing.</summary>
    void Write(ReadOnlySpan<short> pcm);
}
