using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// A clipboard image carried as a PNG, with its pixel dimensions.
/// </summary>
public sealed record ClipboardImage : ClipboardMessage
{
    /// <summary>PNG payload width in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>PNG payload height in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>
    /// Base64-encoded PNG bytes.
    /// </summary>
    public required string PngBase64 { get; init; }
}

/// <summary>
/// A copied file list. Carries each file's path and attributes.
/// </summary>
public sealed record ClipboardFileList : ClipboardMessage
{
    /// <summary>The copied entries, in source order.</summary>
    public required FileEntry[] Files { get; init; }

    /// <summary>
    /// <c>true</c> when the source operation was a move/cut.
    /// </summary>
    public bool IsCut { get; init; }
}

/// <summary>
/// Signals that the clipboard offered no supported format (e.g. it was emptied).
/// Carries no payload.
/// </summary>
public sealed record ClipboardCleared : ClipboardMessage;
