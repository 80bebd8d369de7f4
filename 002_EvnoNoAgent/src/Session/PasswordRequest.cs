namespace EvnoNo.Agent.Session;

/// <summary>What a password prompt says: which machine we are connecting to, and whether the previous try was refused.</summary>
public sealed record PasswordRequest(string MachineName, string Target, bool Retry);
