// Stand-in for the EvnoNo server, which is not part of this repository: accounts (a plain
// stand-in for its sign-in service) and the registration of devices used without an account.

using EvnoNo.Protocol.Contracts;
using static EvnoNo.Server.StandInServer;

namespace EvnoNo.Server;

public static class AccountEndpoints
{
    public static void Map(WebApplication app, RouteGroupBuilder api)
    {
        var auth = api.MapGroup("auth");

        auth.MapPost("login", (HttpRequest request, LoginRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var account = store.FindAccount(body.Email);
                if (account is null || !ServerStore.VerifyPassword(account.PasswordHash, body.Password))
                {
                    return Failed(400, "The e-mail address or password is not right.");
                }

                // An account with two-factor sign-in first gets asked for its code, with no error.
                if (account.TwoFactorSecret is not null)
                {
                    if (string.IsNullOrWhiteSpace(body.TwoFactorCode))
                    {
                        return Results.Json(new LoginResponse { Success = false, TwoFactorRequired = true });
                    }

                    if (!ServerStore.VerifyTwoFactorCode(account.TwoFactorSecret, body.TwoFactorCode))
                    {
                        return Results.Json(new LoginResponse { Success = false, TwoFactorRequired = true, Error = "That code is not right." },
                            statusCode: 400);
                    }
                }

                var workspace = store.Workspaces.GetValueOrDefault(account.LastWorkspaceId)
                                ?? store.Workspaces.Values.First(w => w.Members.ContainsKey(account.Id));
                return Results.Json(store.Tokens(store.StartSignIn(account, workspace), BaseUrl(request)));
            }
        });

        auth.MapPost("register", (HttpRequest request, RegisterRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                if (!body.Email.Contains('@'))
                {
                    return Failed(400, "Enter a valid e-mail address.");
                }

                if (body.Password.Length < 10)
                {
                    return Failed(400, "The password must be at least 10 characters long.");
                }

                if (store.FindAccount(body.Email) is not null)
                {
                    return Failed(409, "An account with this e-mail address already exists.");
                }

                // An invitation code joins the workspace it was issued for.
                Invitation? invitation = null;
                if (!string.IsNullOrWhiteSpace(body.InviteCode))
                {
                    invitation = store.Invitations.FirstOrDefault(i =>
                        string.Equals(i.Code, body.InviteCode.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (invitation is not { Status: "Pending" })
                    {
                        return Failed(400, "This invitation code is not valid any more.");
                    }
                }

                var displayName = string.IsNullOrWhiteSpace(body.DisplayName) ? body.Email.Split('@')[0] : body.DisplayName.Trim();
                var account = store.CreateAccount(body.Email, body.Password, displayName, null, invitation);
                var workspace = store.Workspaces[account.LastWorkspaceId];
                return Results.Json(store.Tokens(store.StartSignIn(account, workspace), BaseUrl(request)));
            }
        });

        auth.MapPost("refresh", (HttpRequest request, RefreshRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                // Single use: the token is replaced by the one in the answer.
                var signIn = store.SignIns.FirstOrDefault(s => s.RefreshToken == body.RefreshToken);
                if (signIn is null)
                {
                    return Failed(400, "This session has ended. Sign in again.");
                }

                store.Rotate(signIn);
                return Results.Json(store.Tokens(signIn, BaseUrl(request)));
            }
        });

        auth.MapPost("forgot-password", (ForgotPasswordRequest body) =>
            // Accepted whatever the address, so the answer never tells whether an account exists.
            // This stand-in sends no e-mail.
            Results.Accepted());

        var account = auth.MapGroup("").ForAccounts();

        account.MapPost("logout", (HttpContext context, RefreshRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                store.SignIns.RemoveAll(s => s.RefreshToken == body.RefreshToken && s.Account == CallerOf(context)!.Account);
            }
            return Results.NoContent();
        });

        account.MapGet("me", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                return store.Profile(CallerOf(context)!.SignIn!, BaseUrl(context.Request));
            }
        });

        account.MapPatch("me", (HttpContext context, UpdateProfileRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                var email = body.Email?.Trim();
                if (!string.IsNullOrEmpty(email) && !string.Equals(email, signIn.Account.Email, StringComparison.OrdinalIgnoreCase))
                {
                    // A new e-mail address is confirmed with the current password.
                    if (body.CurrentPassword is null || !ServerStore.VerifyPassword(signIn.Account.PasswordHash, body.CurrentPassword))
                    {
                        return Error(400, "Enter your current password correctly to change the e-mail address.");
                    }

                    if (!email.Contains('@'))
                    {
                        return Error(400, "Enter a valid e-mail address.");
                    }

                    if (store.FindAccount(email) is not null)
                    {
                        return Error(409, "An account with this e-mail address already exists.");
                    }

                    signIn.Account.Email = email;
                }

                if (!string.IsNullOrWhiteSpace(body.DisplayName))
                {
                    signIn.Account.DisplayName = body.DisplayName.Trim();
                }

                return Results.Json(store.Profile(signIn, BaseUrl(context.Request)));
            }
        });

        account.MapPost("me/avatar", async (HttpContext context, ServerStore store) =>
        {
            var file = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync()).Files["file"] : null;
            if (file is null)
            {
                return Error(400, "Send the picture as the form part \"file\".");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var type = ImageType(bytes);
            if (type is null)
            {
                return Error(400, "The picture must be a PNG, JPEG, GIF or WebP image.");
            }

            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                signIn.Account.Avatar = bytes;
                signIn.Account.AvatarType = type;
                return Results.Json(store.Profile(signIn, BaseUrl(context.Request)));
            }
        });

        account.MapDelete("me/avatar", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                signIn.Account.Avatar = null;
                return Results.Json(store.Profile(signIn, BaseUrl(context.Request)));
            }
        });

        account.MapPost("change-password", (HttpContext context, ChangePasswordRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                if (!ServerStore.VerifyPassword(signIn.Account.PasswordHash, body.CurrentPassword))
                {
                    return Error(400, "Current password is incorrect.");
                }

                if (body.NewPassword.Length < 10)
                {
                    return Error(400, "The password must be at least 10 characters long.");
                }

                signIn.Account.PasswordHash = ServerStore.HashPassword(body.NewPassword);
                // Every other machine signed in to this account must sign in again.
                store.SignIns.RemoveAll(s => s.Account == signIn.Account && s != signIn);
                return Results.NoContent();
            }
        });

        // The app fetches the picture from here with a plain client of its own, without a token:
        // then it is the picture of the account last active from the same address.
        app.MapGet("/v1/auth/account/avatar", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var owner = CallerOf(context)?.Account
                            ?? store.LastAccountFrom.GetValueOrDefault(context.Connection.RemoteIpAddress?.ToString() ?? "");
                return owner is { Avatar: { } avatar }
                    ? Results.File(avatar, owner.AvatarType)
                    : Results.NotFound();
            }
        });

        // A device used without an account: registered by its identity key, which keeps its
        // 9-digit id; the token it gets is taken wherever an account token is.
        api.MapPost("anonymous/register", (HttpRequest request, AnonymousRegistrationRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var device = store.DeviceForKey(body.IdentityKey, body.MachineName, body.Platform);
                device.OsVersion = body.OsVersion ?? device.OsVersion;
                device.AppVersion = body.AppVersion ?? device.AppVersion;
                device.LastKnownAddress = request.HttpContext.Connection.RemoteIpAddress?.ToString();
                var token = ServerStore.NewToken();
                var expiresAt = DateTimeOffset.UtcNow + ServerStore.AnonymousTokenLifetime;
                store.AnonymousTokens[token] = (device, expiresAt);
                return Results.Json(new AnonymousRegistrationResponse
                {
                    DeviceId = device.Id,
                    NumericId = device.NumericId,
                    AccessToken = token,
                    AccessTokenExpiresAt = expiresAt,
                    Blocked = store.Blocked.ContainsKey(device.NumericId),
                    BlockedReason = store.Blocked.GetValueOrDefault(device.NumericId).Reason,
                });
            }
        });
    }

    private static IResult Failed(int status, string error) =>
        Results.Json(new LoginResponse { Success = false, Error = error }, statusCode: status);

    /// <summary>The picture's type from its first bytes, or null when it is none of those accepted.</summary>
    private static string? ImageType(byte[] bytes) => bytes switch
    {
        [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..] => "image/gif",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => "image/webp",
        _ => null,
    };

    private sealed record ForgotPasswordRequest(string? Email);
}

public sealed record AnonymousRegistrationRequest
{
    public required string IdentityKey { get; init; }
    public string? Challenge { get; init; }
    public string? Signature { get; init; }
    public required string MachineName { get; init; }
    public required string Platform { get; init; }
    public string? OsVersion { get; init; }
    public string? AppVersion { get; init; }
}

public sealed record AnonymousRegistrationResponse
{
    public required string DeviceId { get; init; }
    public required string NumericId { get; init; }
    public required string AccessToken { get; init; }
    public required DateTimeOffset AccessTokenExpiresAt { get; init; }
    public bool Blocked { get; init; }
    public string? BlockedReason { get; init; }
}
