/*
 * Immutable record of one remote session between a viewer and a host device, holding start and
 * optional end times, transfer totals and the transport used.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record SessionRecord
{
    public required string Id { get; init; }

    public required string ViewerDeviceName { get; init; }

    public required string HostDeviceName { get; init; }

    public required string InitiatedByUser { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Null while the session has no recorded end.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }

    public long BytesTransferred { get; init; }

    /// <summary>Underlying transport summary used for the session (e.g. "relay", "direct-tcp").</summary>
    public required string TransportMode { get; init; }

    public int FileTransferCount { get; init; }

    public string? EndReason { get; init; }
}
