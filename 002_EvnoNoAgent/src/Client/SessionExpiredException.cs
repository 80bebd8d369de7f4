namespace EvnoNo.Agent.Client;

/// <summary>The saved sign-in was refused by the server and cannot be renewed; the user must sign in again.</summary>
public sealed class SessionExpiredException(string message) : Exception(message);
