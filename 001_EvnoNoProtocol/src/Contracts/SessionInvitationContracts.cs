namespace EvnoNo.Protocol.Contracts;

/// <summary>
/// The response the server returns while a connection request waits for the
/// other machine's founder. <see cref="Success"/> confirms the invitation was
/// received and is waiting - which is all the requesting side learns until that
/// founder has a say.
/// </summary>
public sealed record SessionInvitationResponse
{
    public required bool Success { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Whether the other machine is currently signalled - so a request to one that
    /// is not can wait knowing a departure will tell somebody.
    /// </summary>
    public bool TargetOnline { get; init; }

    /// <summary>
    /// The display name the other machine signalled as, if it had one - so the
    /// requester's side of the story (logged and shown) carries the name the target
    /// holds instead of only its number.
    /// </summary>
    public string? TargetName { get; init; }

    /// <summary>
    /// The identity key the other machine registered, so the inviting machine knows that device
    /// when it connects back.
    /// </summary>
    public string? TargetIdentityKey { get; init; }
}

/// <summary>
/// The notice raised on a machine by a connection request - the client rings on
/// it and shows the prompt. It carries both the requester's number AND its
/// fingerprint: the number is what the prompt names, the fingerprint the
/// identity worth comparing before a yes is given.
/// </summary>
public sealed record SessionInvitationNotice
{
    public required string InvitationId { get; init; }
    public required string FromNumericId { get; init; }
    public required string FromName { get; init; }
    /// <summary>
    /// Required like the number, so a notice lacking it fails to deserialize.
    /// </summary>
    public required string FromFingerprint { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Required, so System.Text.Json rejects a notice that omits it, and the prompt never shows a
    /// request without the access it would grant.
    /// </summary>
    public required SessionPermissionSet Permissions { get; init; }
    /// <summary>
    /// Carries its offset, so comparing it with DateTimeOffset.UtcNow holds whatever time zone
    /// either machine is in.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }
}
