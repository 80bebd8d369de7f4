namespace EvnoNo.Protocol.Turn;

/// <summary>A TURN server and the long-term credentials it issued.</summary>
public sealed record TurnServerEndpoint(string Host, int Port, string Username, string Password);

/// <summary>The TURN server refused a request or answered with something unusable.</summary>
public class TurnException : Exception
{
    public TurnException(string message) : base(message) { }
}
