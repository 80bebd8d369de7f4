/*
 * Records describing a workspace as a listing row, and a request to create one by name; they carry
 * values only, with no logic.
 */
using System;

namespace EvnoNo.Protocol.Contracts;

public sealed record WorkspaceSummary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Role { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsOwner { get; init; }
    public int DeviceCount { get; init; }
    public int MemberCount { get; init; }
    /// <summary>
    /// Unlike Announcement.PublishedAt, this has no initializer, so an unset value stays
    /// default(DateTimeOffset), the minimum date.
    /// </summary>
    public DateTimeOffset JoinedAt { get; init; }
}

public sealed record CreateWorkspaceRequest
{
    public required string Name { get; init; }
}
