namespace EvnoNo.App.Services;

/// <summary>
/// Keeps this machine in touch with its server. A nudge (a session ended, the user asked to
/// retry) checks now instead of waiting for the next scheduled retry.
/// </summary>
public sealed class Connectivity(Action check)
{
    public void Nudge() => check();
}
