namespace EvnoNo.Agent.Session;

/// <summary>
/// What a connection to a device is currently doing, with the text to display for it.
/// </summary>
public sealed record ConnectProgress(ConnectPhase Phase, string Message);
