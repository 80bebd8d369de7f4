using System;

namespace EvnoNo.Protocol.Contracts;

/// <summary>A global announcement published by Superadmins, with optional image and action.</summary>
public sealed record Announcement
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public string? ImageUrl { get; init; }
    public string? ImageLinkUrl { get; init; }
    public string? ActionLabel { get; init; }
    public string? ActionUrl { get; init; }
    public string Severity { get; init; } = "Info";
    public string? Icon { get; init; }
    public bool Dismissible { get; init; } = true;
    /// <summary>
    /// Null means it never expires; IsLive compares strictly, so it stops being live at exactly
    /// ExpiresAt.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// Defaults to the UTC time of construction unless an initializer sets it.
    /// </summary>
    public DateTimeOffset PublishedAt { get; init; } = DateTimeOffset.UtcNow;
    public string? PublishedBy { get; init; }
    public bool IncludeUnregistered { get; init; }

    /// <summary>True when the announcement has not expired yet.</summary>
    public bool IsLive(DateTimeOffset now) => ExpiresAt is null || ExpiresAt > now;
}

/// <summary>Result of a Superadmin sending an announcement to connected clients.</summary>
public sealed record BroadcastResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Reports 0 when left unset.
    /// </summary>
    public int Delivered { get; init; }
    public string? Error { get; init; }
}
