namespace EvnoNo.Agent.Session;

/// <summary>
/// Header of a <c>.sdrec</c> session recording: whose session it is, when it started, and, once the
/// recording is closed, how long and how large it is.
/// </summary>
public sealed record RecordingInfo
{
    /// <summary>The session the recording belongs to.</summary>
    public required string SessionId { get; init; }

    /// <summary>Name of the remote machine.</summary>
    public required string RemoteName { get; init; }

    /// <summary>Platform of the remote machine.</summary>
    public required string RemotePlatform { get; init; }

    /// <summary>When the recording started.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>Width of the recorded screen.</summary>
    public int Width { get; init; }

    /// <summary>Height of the recorded screen.</summary>
    public int Height { get; init; }

    /// <summary>Length of the recording.</summary>
    public TimeSpan Duration { get; set; }

    /// <summary>Size of the recording file in bytes.</summary>
    public long SizeBytes { get; set; }

    /// <summary>Where the recording is stored locally.</summary>
    public string? FilePath { get; set; }
}
