namespace EvnoNo.Protocol.Contracts;

/// <summary>Authenticated self-service account update.</summary>
public sealed record UpdateProfileRequest
{
    /// <summary>
    /// Every field here is optional, unlike the password change, whose two fields must be set at
    /// construction.
    /// </summary>
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    public string? CurrentPassword { get; init; }
}

/// <summary>Authenticated self-service password change requiring proof of the current password.</summary>
public sealed record ChangePasswordRequest
{
    public required string CurrentPassword { get; init; }
    public required string NewPassword { get; init; }
}
