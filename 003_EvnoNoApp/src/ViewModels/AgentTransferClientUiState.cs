namespace EvnoNo.App.ViewModels;

/// <summary>
/// One entry in the agent's chat panel.
/// </summary>
/// <param name="Sender">Who sent the message.</param>
/// <param name="Text">The message body.</param>
/// <param name="At">When the message was sent or received.</param>
public sealed record ChatEntry(string Sender, string Text, DateTimeOffset At)
{
    /// <summary>
    /// Local-time clock face for <see cref="At"/>.
    /// </summary>
    public string TimeLabel => At.ToLocalTime().ToString("HH:mm");
}

/// <summary>
/// One localhost tunnel as the UI sees it. A thin, display-ready view over the
/// agent's <see cref="EvnoNo.Agent.Tunnels.TunnelStatus"/>.
/// </summary>
public sealed class TunnelRow
{
    private EvnoNo.Agent.Tunnels.TunnelStatus status;

    /// <summary>Creates a row for <paramref name="status"/>.</summary>
    public TunnelRow(EvnoNo.Agent.Tunnels.TunnelStatus status)
    {
        this.status = status;
    }

    /// <summary>The local port the tunnel listens on.</summary>
    public int LocalPort => status.Definition.LocalPort;

    /// <summary>The destination route.</summary>
    public string Route => status.Definition.ToString();

    /// <summary>The connection and byte counters, pre-formatted for display.</summary>
    public string Traffic =>
        $"{status.ActiveConnections} / {status.TotalConnections}  ·  ↑ {Size(status.BytesOut)}  ↓ {Size(status.BytesIn)}";

    /// <summary>Why the tunnel failed to start, or empty when it is running.</summary>
    public string Error => status.Error;

    /// <summary>Whether the tunnel failed to start.</summary>
    public bool HasError => !string.IsNullOrEmpty(status.Error);

    /// <summary>
    /// Uses 1024-based units with at most one decimal. Nothing goes above MB, so 5 GiB reads "5120
    /// MB".
    /// </summary>
    private static string Size(long bytes)
    {
        // Negative counts fall into the first arm and print as bytes. For example, 1536 gives "1.5
        // KB", and 2048 gives "2 KB" because "0.#" drops a zero decimal. 5000000 gives "4.8 MB".
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
            _ => $"{bytes / (1024.0 * 1024.0):0.#} MB",
        };
    }
}
