namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Viewer's opening message carrying long-term identity key, ephemeral key,
/// account ownership hints, and an intent signature over the transcript so far.
/// </summary>
public sealed record ViewerHello : ControlMessage
{
    /// <summary>
    /// Protocol version. EvnoNo version 1.
    /// </summary>
    public ushort ProtocolVersion { get; init; } = 1;

    /// <summary>
    /// Viewer's long-term Ed25519 public key, base64-encoded (44 chars). Used as the
    /// reconnect handle and credential-table key.
    /// </summary>
    public required string IdentityKey { get; init; }

    /// <summary>
    /// Viewer's ephemeral X25519 public key, base64-encoded (44 chars). Used for this
    /// session's handshake and AEAD key derivation.
    /// </summary>
    public required string EphemeralKey { get; init; }

    /// <summary>
    /// Viewer's 32-byte random nonce, base64-encoded (44 chars).
    /// </summary>
    public required string Nonce { get; init; }

    /// <summary>
    /// Viewer's human-readable device name, shown on the host confirmation dialog.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Optional account login name the viewer claims to own. Ignored by the host
    /// unless the transcript signature verifies against the account's ownership table.
    /// </summary>
    public string? AccountEmail { get; init; }

    /// <summary>
    /// Reserved for the future persistence slice: host-issued opaque ticket that lets
    /// a returning viewer skip the approval prompt within a configured window. This
    /// slice ignores the field and always prompts.
    /// </summary>
    public string? SessionTicket { get; init; }

    /// <summary>
    /// Viewer's Ed25519 signature over the transcript accumulated so far (currently
    /// version | identity_key | ephemeral_key | nonce), base64-encoded (88 chars).
    /// Proves possession of the identity key and tamper evidence on identity_key,
    /// nonce, and the ephemeral key for the rest of the handshake.
    /// </summary>
    public required string Signature { get; init; }

    /// <summary>
    /// EvnoNo video codecs the viewer's decoder pipeline can handle, in preference
    /// order (best first), each the <c>VideoFormatPayload.Codec</c> the host would
    /// emit: a bare platform id (<c>vaapi</c>) or a <c>software/&lt;id&gt;</c> name.
    /// The host only encodes a codec the viewer listed — so the stream always decodes
    /// — and falls back to its own software H.264 when no listed hardware codec works.
    /// Absent/empty from an older viewer, which the host treats as “software-only”.
    /// The negotiated codec rides the signed HelloRequest <see cref="CapsInfo.VideoCodec"/>.
    /// </summary>
    public string[] VideoCodecs { get; init; } = [];
}
