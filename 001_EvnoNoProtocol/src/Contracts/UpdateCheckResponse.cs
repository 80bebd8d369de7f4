/*
 * Data records for an update-check reply: UpdateCheckResponse holds the flags and an optional
 * ReleaseInfo, whose Downloads lists per-platform ReleaseDownload entries beside the release's
 * single DownloadUrl.
 */
namespace EvnoNo.Protocol.Contracts;

public sealed record ReleaseInfo
{
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required string DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public long SizeBytes { get; init; }
    public string? Notes { get; init; }
    public string? MinimumSupportedVersion { get; init; }
    public bool Mandatory { get; init; }
    public DateTimeOffset PublishedAt { get; init; }
    /// <summary>
    /// Starts as an empty array, not null, when nothing sets it.
    /// </summary>
    public ReleaseDownload[] Downloads { get; init; } = [];
}

public sealed record ReleaseDownload
{
    public required string Platform { get; init; }
    /// <summary>
    /// Defaults to an empty string when no label is given.
    /// </summary>
    public string Label { get; init; } = string.Empty;
    public required string Url { get; init; }
    public long SizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public string? Note { get; init; }
}

public sealed record UpdateCheckResponse
{
    public required bool UpdateAvailable { get; init; }
    public bool UpdateRequired { get; init; }
    public string? CurrentVersion { get; init; }
    /// <summary>
    /// Nullable, so a reply can carry the flags without release details.
    /// </summary>
    public ReleaseInfo? Release { get; init; }
}
