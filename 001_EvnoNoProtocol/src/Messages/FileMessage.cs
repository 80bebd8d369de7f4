using System.Text.Json.Serialization;

namespace EvnoNo.Protocol.Messages;

/// <summary>
/// Polymorphic envelope for the JSON messages of the file channel, dispatched on "kind" like
/// <see cref="ControlMessage"/>. A reply carries the <see cref="RequestId"/> of its request.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ListDrivesRequest), "list-drives")]
[JsonDerivedType(typeof(ListDrivesResponse), "drives")]
[JsonDerivedType(typeof(ListDirectoryRequest), "list-directory")]
[JsonDerivedType(typeof(ListDirectoryResponse), "directory")]
[JsonDerivedType(typeof(DownloadRequest), "download")]
[JsonDerivedType(typeof(UploadBegin), "upload-begin")]
[JsonDerivedType(typeof(TransferAccepted), "transfer-accepted")]
[JsonDerivedType(typeof(TransferComplete), "transfer-complete")]
[JsonDerivedType(typeof(TransferFailed), "transfer-failed")]
[JsonDerivedType(typeof(CancelTransfer), "cancel-transfer")]
[JsonDerivedType(typeof(DeleteRequest), "delete")]
[JsonDerivedType(typeof(RenameRequest), "rename")]
[JsonDerivedType(typeof(CreateDirectoryRequest), "create-directory")]
[JsonDerivedType(typeof(FileOperationResult), "operation-result")]
[JsonDerivedType(typeof(MountDriveRequest), "mount-drive")]
[JsonDerivedType(typeof(MountDriveResponse), "mount-drive-result")]
public abstract record FileMessage
{
    public uint RequestId { get; init; }
}

/// <summary>Asks for the drives / mount points of the remote machine.</summary>
public sealed record ListDrivesRequest : FileMessage;

public sealed record ListDrivesResponse : FileMessage
{
    public DriveInfoEntry[] Drives { get; init; } = [];
    /// <summary>Well-known folders by name, e.g. "Home" or "Desktop", to their full paths.</summary>
    public Dictionary<string, string> WellKnownFolders { get; init; } = [];
}

public sealed record ListDirectoryRequest : FileMessage
{
    public required string Path { get; init; }
    public bool IncludeHidden { get; init; }
}

public sealed record ListDirectoryResponse : FileMessage
{
    public required string Path { get; init; }
    public string? ParentPath { get; init; }
    public FileEntry[] Entries { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>Asks the remote to send <see cref="Path"/>, starting at <see cref="Offset"/> to resume.</summary>
public sealed record DownloadRequest : FileMessage
{
    public required string Path { get; init; }
    public long Offset { get; init; }
}

/// <summary>Announces a file about to be sent to <see cref="Path"/> on the remote.</summary>
public sealed record UploadBegin : FileMessage
{
    public required string Path { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>Unix epoch ms.</summary>
    public long ModifiedUnixMs { get; init; }
    public bool Overwrite { get; init; }
}

/// <summary>The receiver takes the transfer; chunks start at <see cref="ResumeOffset"/>.</summary>
public sealed record TransferAccepted : FileMessage
{
    public long ResumeOffset { get; init; }
    /// <summary>Size of the file a download sends; 0 for an upload.</summary>
    public long TotalBytes { get; init; }
}

/// <summary>The sender has written every chunk.</summary>
public sealed record TransferComplete : FileMessage
{
    public long TotalBytes { get; init; }
    /// <summary>Base64 SHA-256 of the whole file.</summary>
    public string? Sha256 { get; init; }
}

public sealed record TransferFailed : FileMessage
{
    public required string Reason { get; init; }
}
