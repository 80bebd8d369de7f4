namespace EvnoNo.Agent.Tunnels;

/// <summary>
/// One tunnel rule: connections to <paramref name="LocalPort"/> on this machine are carried to
/// <paramref name="RemoteHost"/>:<paramref name="RemotePort"/> as the other agent sees it.
/// </summary>
public sealed record TunnelDefinition(int LocalPort, string RemoteHost, int RemotePort)
{
    /// <summary>The route as the tunnel list shows it, e.g. "8080 → localhost:80".</summary>
    public override string ToString() => $"{LocalPort} → {RemoteHost}:{RemotePort}";
}
