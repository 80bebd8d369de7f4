namespace EvnoNo.Agent.Session;

/// <summary>The steps of connecting to a device, in order; Failed may end any of them.</summary>
public enum ConnectPhase { Resolving, Connecting, Authenticating, Connected, Failed }
