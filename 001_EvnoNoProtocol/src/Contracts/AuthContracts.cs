namespace EvnoNo.Protocol.Contracts;

/// <summary>Registration request, with an optional invite code.</summary>
public sealed record RegisterRequest
{
    public required string Email { get; init; }
    public required string Password { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// Null when registering without an invite.
    /// </summary>
    public string? InviteCode { get; init; }
}

public sealed record LoginRequest
{
    public required string Email { get; init; }
    public required string Password { get; init; }

    /// <summary>Supplied on the second call once <see cref="LoginResponse.TwoFactorRequired"/> comes back.</summary>
    public string? TwoFactorCode { get; init; }
}

public sealed record AuthTokens
{
    public required string AccessToken { get; init; }

    public required string RefreshToken { get; init; }

    /// <summary>
    /// An absolute instant, not a lifetime in seconds.
    /// </summary>
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }
}

public sealed record LoginResponse
{
    /// <summary>
    /// Tokens and Profile are nullable, so Success alone does not make them safe to dereference.
    /// </summary>
    public required bool Success { get; init; }
    public AuthTokens? Tokens { get; init; }
    public AccountProfile? Profile { get; init; }

    /// <summary>True when a two-factor code is needed to complete the login.</summary>
    public bool TwoFactorRequired { get; init; }

    public string? Error { get; init; }
}
