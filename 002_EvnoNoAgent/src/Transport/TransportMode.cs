namespace EvnoNo.Agent.Transport;

/// <summary>Which path carries a session: straight to the host, through a TURN server, or through the server's relay.</summary>
public enum TransportMode { Relay, Direct, Turn }
