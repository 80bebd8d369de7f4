/*
 * Immutable result record with a required success flag, plus optional mount id, local path and
 * error text.
 */
namespace EvnoNo.Protocol.Messages;


public sealed record MountDriveResponse : FileMessage
{
    /// <summary>
    /// `required` forces every initializer to set this; the other properties default to 0 or null.
    /// </summary>
    public required bool Success { get; init; }
    public uint MountId { get; init; }
    public string? LocalPath { get; init; }
    public string? Error { get; init; }
}
