using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Contracts;

public sealed record ConnectResponse
{
    /// <summary>
    /// Required: deserializing a reply without this field fails.
    /// </summary>
    public required bool Success { get; init; }

    public string? Error { get; init; }

    /// <summary>Signed bearer ticket for relay authentication.</summary>
    public string? SessionTicket { get; init; }

    public string? SessionId { get; init; }

    public string? TargetIdentityKey { get; init; }

    /// <summary>
    /// Defaults to empty, so a reply without candidates yields an empty array, not null.
    /// </summary>
    public IceCandidate[] Candidates { get; init; } = [];

    /// <summary>Resolved WebSocket URL the viewer should use for relay (e.g. wss://relay.example/ws).</summary>
    public string? RelayUrl { get; init; }

    /// <summary>Whether the target device is currently connected to the signaling service.</summary>
    public bool TargetOnline { get; init; }

    public bool UnattendedAccessAvailable { get; init; }
}
