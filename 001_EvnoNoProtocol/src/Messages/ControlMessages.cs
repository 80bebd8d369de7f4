namespace EvnoNo.Protocol.Messages;
/// <summary>
/// One sample of host resource utilization, sent by the agent about once per
/// second while a session is live. Percentages and rates keep the stream small
/// and directly usable by a dashboard widget without re-deriving totals.
/// </summary>
public sealed record SystemStats : ControlMessage
{
    /// <summary>Overall CPU usage, 0–100.</summary>
    public double CpuPercent { get; init; }

    /// <summary>
    /// Raw byte counts rather than a percentage; a receiver derives usage as Used/Total, e.g. 4 GiB
    /// used of 16 GiB total is 25%.
    /// </summary>
    public long MemoryUsedBytes { get; init; }

    /// <summary>
    /// A receiver dividing by this must handle 0, which is the value in any sample that leaves it
    /// unset.
    /// </summary>
    public long MemoryTotalBytes { get; init; }

    /// <summary>Combined disk read+write rate across physical drives.</summary>
    public long DiskBytesPerSecond { get; init; }

    /// <summary>Combined send+receive rate across non-loopback adapters.</summary>
    public long NetworkBytesPerSecond { get; init; }
}
/// <summary>Keepalive; replied to immediately so both sides can measure liveness.</summary>
public sealed record Heartbeat : ControlMessage
{
    /// <remarks>
    /// Initialized at construction.
    /// </remarks>
    public long SentAtUnixMs { get; init; } =
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>True when this message is a reply to a caller's heartbeat.</summary>
    public bool IsReply { get; init; }
}
/// <summary>
/// A participant is ending the session. Lets the other side close without
/// guessing from a dropped connection.
/// </summary>
public sealed record SessionEnd : ControlMessage
{
    /// <summary>
    /// Required, so every SessionEnd carries text the receiving side can show.
    /// </summary>
    public required string Reason { get; init; }
    /// <summary>
    /// Defaults to false when not set, and is independent of ByServer, which marks messages the
    /// relay itself originated.
    /// </summary>
    public bool InitiatedByHost { get; init; }
    /// <summary>
    /// True when the relay itself originated this message — e.g. it observed
    /// the peer drop and is telling the surviving side why. A client that
    /// receives this can generally still reconnect, since the relay holds
    /// the assignment open.
    /// </summary>
    public bool ByServer { get; init; }
}
/// <summary>
/// A protocol-level fault that the remote must learn about to resynchronize, as
/// opposed to a transport error (which surfaces as a dropped connection).
/// </summary>
public sealed record ProtocolError : ControlMessage
{
    /// <summary>
    /// Code and Message are both required, so every fault carries an identifier and readable text.
    /// </summary>
    public required string Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Fatal errors make the sender close after transmitting this message. They are
    /// reserved for cases where the receiving side is known to be waiting for a
    /// continuation that will now never come (notably a half-read frame).
    /// </summary>
    public bool Fatal { get; init; } = true;
}
/// <summary>
/// Viewer asks the host agent to restart itself under a fresh UAC consent
/// prompt. Essential for administrative work on any workstation: Windows
/// runs a standard-user agent under a filtered token even when an account
/// is in Administrators, so without this the host shares none of the
/// admin rights the person operating it actually has.
/// </summary>
/// <param name="Reason">
/// Optional text shown in the consent prompt itself, so the person sitting
/// at the host can tell a routine request from something unexpected.
/// </param>
public sealed record RequestElevation : ControlMessage
{
    /// <summary>
    /// Nullable and not required, so a request may arrive with no reason at all and the prompt then
    /// carries no explanatory text.
    /// </summary>
    public string? Reason { get; init; }
}
/// <summary>Host reports whether an elevation request was raised and approved.</summary>
/// <remarks>
/// Three situations arrive here, and they differ only in what the agent goes
/// on to do. Declining the prompt yields <c>Success=false</c> and the session
/// carries on as it was. An agent that needs a UAC prompt but finds another
/// elevated agent already running yields <c>Success=true, Reconnecting=true</c>:
/// the second instance exits at once, because two agents holding the same
/// reverse-connection token against one relay is precisely the takeover
/// scenario the registration guard exists to reject with
/// <c>assignment_in_use</c>, and the usual reason to be elevated is to take
/// over the session, not to duplicate it on a second desktop. Finally, an
/// agent elevated at install rather than on demand raises no prompt at all
/// and sends a plain success.
/// The success path matters more than it may appear: because an accepted
/// request closes the control channel, a reply naming it as a failure would
/// have the viewer concluding UAC was declined — the opposite of the truth.
/// </remarks>
public sealed record ElevationResult : ControlMessage
{
    /// <summary>
    /// Required even though it is a bool, so a reply cannot silently default to false and be read
    /// as a declined prompt. That misreading is the one the remarks above warn about when the
    /// control channel closes.
    /// </summary>
    public required bool Success { get; init; }
    /// <summary>
    /// Whether the host process is elevated at the time this is sent. Viewers
    /// read this rather than inferring it, since an already-elevated host
    /// (installed as a service, say) may receive a request it does not need
    /// to act on.
    /// </summary>
    public required bool IsElevated { get; init; }
    /// <summary>
    /// True when the successful request ends the current control channel
    /// because another elevated agent owns the assignment. This is success,
    /// not a UAC refusal, and lets a viewer leave without showing its normal
    /// "declined" message for a request that otherwise worked.
    /// </summary>
    public bool Reconnecting { get; init; }
    /// <summary>
    /// Optional and nullable. The three outcomes are told apart by Success and Reconnecting, never
    /// by this text.
    /// </summary>
    public string? Message { get; init; }
}
/// <summary>
/// Viewer asks the host agent to render a document of the host's to a PDF; the host
/// answers with the same message naming the PDF, or with a "print" ("print-off") notice saying why not.
/// </summary>
/// <remarks>
/// The file itself travels over a transfer stream; this message only announces
/// it and says what to do once the bytes have landed. Keeping the payload on a
/// transfer stream rather than inline is not optional here — a print job can be
/// arbitrarily large and would otherwise stall every chat and stats message
/// queued behind it.
/// </remarks>
public sealed record RequestPrintToPdf : ControlMessage
{
    /// <summary>Path of the document on the host's disk; in the answer, of the PDF there.</summary>
    public required string SourcePath { get; init; }
    /// <remarks>
    /// False saves the file beside where it landed rather than printing it.
    /// Designed to accompany a native file-save dialog; the shipped viewer
    /// only ever prints, which is why this defaults to true.
    /// </remarks>
    public bool PrintOnArrival { get; init; } = true;
}
