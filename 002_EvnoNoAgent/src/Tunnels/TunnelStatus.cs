namespace EvnoNo.Agent.Tunnels;

/// <summary>The state of one tunnel, as the session HUD shows it.</summary>
public sealed class TunnelStatus
{
    public required TunnelDefinition Definition { get; init; }

    public int TotalConnections { get; set; }

    public int ActiveConnections { get; set; }

    /// <summary>Bytes that came back from the remote end.</summary>
    public long BytesIn { get; set; }

    /// <summary>Bytes sent towards the remote end.</summary>
    public long BytesOut { get; set; }

    /// <summary>Why the last stream failed, when one did.</summary>
    public string? Error { get; set; }
}
