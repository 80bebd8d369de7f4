/*
 * Immutable records describe an organization invitation in two shapes: a full summary of one
 * invitation with its code, link, role, lifecycle timestamps, status and email delivery outcome,
 * and a slimmer preview for a code holder. Members marked required must be set in the object
 * initializer; the rest default to null or false.
 */
using System;

namespace EvnoNo.Protocol.Contracts;

public sealed record InvitationSummary
{
    public required Guid Id { get; init; }
    public string? Email { get; init; }
    public required string Code { get; init; }
    public required string Link { get; init; }
    public required string Role { get; init; }
    public string? Message { get; init; }
    public string? InvitedBy { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset? AcceptedAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public required string Status { get; init; }
    public bool EmailSent { get; init; }
    public string? EmailError { get; init; }
}

public sealed record InvitationPreview
{
    /// <summary>
    /// Valid is the only required member here and all others are nullable, so a failed preview can
    /// carry just Error.
    /// </summary>
    public required bool Valid { get; init; }
    public string? Error { get; init; }
    public string? OrganizationName { get; init; }
    public string? InvitedBy { get; init; }
    public string? Email { get; init; }
    public string? Message { get; init; }
    public string? Role { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
