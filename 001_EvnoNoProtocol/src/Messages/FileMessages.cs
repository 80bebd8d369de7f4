namespace EvnoNo.Protocol.Messages;

/// <summary>Ask the agent to mount <see cref="Root"/> as a drive; read-only unless stated otherwise.</summary>
public sealed record MountDriveRequest : FileMessage
{
    public required string Root { get; init; }
    /// <summary>
    /// Defaults to true, so a request or payload that omits this flag gets a read-only mount; a
    /// writable mount needs an explicit false.
    /// </summary>
    public bool ReadOnly { get; init; } = true;
}

/// <summary>Asks to cancel an in-flight transfer.</summary>
public sealed record CancelTransfer : FileMessage;

/// <summary>Generic success/failure reply for admin operations (delete, rename, create folder).</summary>
public sealed record FileOperationResult : FileMessage
{
    /// <summary>
    /// Required, so a reply without Success fails deserialization instead of silently reading as
    /// false.
    /// </summary>
    public required bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>Host asks the remote to delete a file or, recursively, a folder.</summary>
public sealed record DeleteRequest : FileMessage
{
    public required string Path { get; init; }
    /// <summary>
    /// False when omitted.
    /// </summary>
    public bool Recursive { get; init; }
}

/// <summary>Host asks the remote to rename <see cref="Path"/> to <see cref="NewPath"/>.</summary>
public sealed record RenameRequest : FileMessage
{
    public required string Path { get; init; }
    public required string NewPath { get; init; }
}

/// <summary>Host asks the remote to create a new folder at <see cref="Path"/>.</summary>
public sealed record CreateDirectoryRequest : FileMessage
{
    public required string Path { get; init; }
}
