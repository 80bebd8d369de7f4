namespace EvnoNo.Protocol.Messages;

/// <summary>
/// One entry in a directory listing. <see cref="FileEntry.Name"/> is the leaf
/// only; <see cref="FileEntry.FullPath"/> carries the absolute path.
/// </summary>
public sealed record FileEntry
{
    /// <summary>
    /// Required members must be set in every object initializer; leaving any of them out fails to
    /// compile.
    /// </summary>
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required FileEntryKind Kind { get; init; }
    public long Size { get; init; }
    /// <summary>Unix epoch ms.</summary>
    public long ModifiedUnixMs { get; init; }
    public bool IsHidden { get; init; }
    public bool IsReadOnly { get; init; }
    public string? LinkTarget { get; init; }
}

/// <summary>Drive letter / mount entry for the browse panel's top-level listing.</summary>
public sealed record DriveInfoEntry
{
    public required string Root { get; init; }
    public required string Label { get; init; }
    public required string DriveType { get; init; }
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    /// <summary>
    /// Left unset, an entry reads as not ready, with zero total and free bytes.
    /// </summary>
    public bool IsReady { get; init; }
}
