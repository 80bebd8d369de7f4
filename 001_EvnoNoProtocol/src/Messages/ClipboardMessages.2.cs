using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Remote grants a pending <c>set-clipboard</c> carrying files; the host materializes them into the given directory.
/// </summary>
public sealed record ClipboardFilesAccept : ClipboardMessage
{
    /// <summary>
    /// Directory the files are materialized into.
    /// </summary>
    public required string Directory { get; init; }
}

/// <summary>
/// Reply once the files are in place. Contains the host-side paths of the materialized files.
/// </summary>
public sealed record ClipboardFilesReady : ClipboardMessage
{
    /// <summary>
    /// Host-side paths of the materialized files.
    /// </summary>
    public required string[] Paths { get; init; }
}
