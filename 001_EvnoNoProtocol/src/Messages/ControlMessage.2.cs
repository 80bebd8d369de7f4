using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Remote requests the host to inject Ctrl+Alt+Del (Secure-attention sequence).
/// </summary>
public sealed record RequestSecureAttention : ControlMessage;

/// <summary>
/// Remote requests a host-side power action. See <see cref="PowerAction"/>.
/// </summary>
public sealed record RequestPowerAction : ControlMessage
{
    /// <summary>Which power action to apply.</summary>
    public required PowerAction Action { get; init; }
}

/// <summary>
/// Remote requests that the host "release" input so a different remote client can take over. <c>NumericId</c> and
/// <c>DisplayName</c> are the host's own identity, echoed so the receiving remote client can render a friendly
/// "you are now driving host X" message.
/// </summary>
public sealed record RequestSwitchSides : ControlMessage
{
    /// <summary>The host's own NumericId, formatted as a string.</summary>
    public required string NumericId { get; init; }

    /// <summary>The host's display name at the time of release.</summary>
    public string? DisplayName { get; init; }
}

/// <summary>
/// Host → controlling remote push telling it to set the <c>host-note</c> sticky banner (on) or clear every banner with the same
/// topic (off).
/// </summary>
public sealed record HostNotice : ControlMessage
{
    /// <summary>Lifetime grouping the banner records against.</summary>
    public required string Topic { get; init; }

    /// <summary><c>true</c> while the host condition is true; <c>false</c> clears every banner with the topic.</summary>
    public bool Active { get; init; }

    /// <summary>Banner text shown while <see cref="Active"/> is <c>true</c>. Ignored when cleared.</summary>
    public string? Message { get; init; }
}
