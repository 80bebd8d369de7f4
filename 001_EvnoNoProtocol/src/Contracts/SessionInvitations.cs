/*
 * Records describe a request asking a target device to join a session with a source device,
 * carrying an embedded permission set.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record SessionInvitationRequest
{
    public required string TargetDevice { get; init; }
    public required string SourceDeviceId { get; init; }
    public SessionPermissionSet Permissions { get; init; } = new();
    /// <summary>
    /// An unset expiry defaults to 120 seconds, that is, two minutes.
    /// </summary>
    public int ExpiresInSeconds { get; init; } = 120;
    public string? Message { get; init; }
}

public sealed record SessionPermissionSet
{
    /// <summary>
    /// An unset permission set grants five of the eight capabilities; recording, blanking the host
    /// screen and locking host input stay off.
    /// </summary>
    public bool ControlKeyboardAndMouse { get; init; } = true;
    public bool TransferFiles { get; init; } = true;
    public bool ShareClipboard { get; init; } = true;
    public bool ShareAudio { get; init; } = true;
    public bool RecordSession { get; init; }
    public bool Draw { get; init; } = true;
    public bool BlankHostScreen { get; init; }
    public bool LockHostInput { get; init; }
}
