namespace EvnoNo.Agent.Session;

using EvnoNo.Agent.Transport;

/// <summary>
/// Exposes live statistics from an active remote session.
/// </summary>
public sealed class SessionStatistics
{
    /// <summary>
    /// Total bytes received from the remote host since the session started.
    /// </summary>
    public long BytesReceived { get; internal set; }

    /// <summary>
    /// Total bytes sent to the remote host since the session started.
    /// </summary>
    public long BytesSent { get; internal set; }

    /// <summary>
    /// Total video frames received from the remote host.
    /// </summary>
    public int FramesReceived { get; internal set; }

    /// <summary>
    /// Frames dropped.
    /// </summary>
    public int DroppedFrames { get; internal set; }

    /// <summary>
    /// Round-trip time in milliseconds.
    /// </summary>
    public int RoundTripMs { get; internal set; }

    /// <summary>
    /// Estimated end-to-end pipeline latency in milliseconds.
    /// </summary>
    public long PipelineLatencyMs { get; internal set; }

    /// <summary>
    /// Frames per second received.
    /// </summary>
    public double FramesPerSecond { get; internal set; }

    /// <summary>
    /// Which transport tier is carrying the media stream right now.
    /// </summary>
    public TransportMode Transport { get; internal set; }
}
