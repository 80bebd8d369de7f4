// Stand-in for the EvnoNo server, which is not part of this repository: workspaces, the
// invitations that bring people into one, and each account's notifications.

using System.Security.Cryptography;
using EvnoNo.Protocol.Contracts;
using static EvnoNo.Server.StandInServer;

namespace EvnoNo.Server;

public static class WorkspaceEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var workspaces = api.MapGroup("workspaces").ForAccounts();

        workspaces.MapGet("", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                return store.Workspaces.Values
                    .Where(w => w.Members.ContainsKey(signIn.Account.Id))
                    .Select(w => new WorkspaceSummary
                    {
                        Id = w.Id,
                        Name = w.Name,
                        Role = w.Members[signIn.Account.Id].Role,
                        IsCurrent = w == signIn.Workspace,
                        IsOwner = w.OwnerId == signIn.Account.Id,
                        DeviceCount = store.Devices.Values.Count(d => d.Workspace == w),
                        MemberCount = w.Members.Count,
                        JoinedAt = w.Members[signIn.Account.Id].JoinedAt,
                    })
                    .OrderBy(w => w.JoinedAt)
                    .ToArray();
            }
        });

        // Both answer with a new token pair acting in the workspace; the old pair stops working.
        workspaces.MapPost("", (HttpContext context, CreateWorkspaceRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                if (string.IsNullOrWhiteSpace(body.Name))
                {
                    return Results.Json(new LoginResponse { Success = false, Error = "Give the workspace a name." }, statusCode: 400);
                }

                var signIn = CallerOf(context)!.SignIn!;
                var workspace = store.CreateWorkspace(body.Name.Trim(), signIn.Account.Id);
                workspace.Members[signIn.Account.Id] = ("Administrator", DateTimeOffset.UtcNow);
                return Results.Json(Switch(store, signIn, workspace, context.Request));
            }
        });

        workspaces.MapPost("{workspaceId}/switch", (HttpContext context, string workspaceId, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                if (!store.Workspaces.TryGetValue(workspaceId, out var workspace) || !workspace.Members.ContainsKey(signIn.Account.Id))
                {
                    return Results.Json(new LoginResponse { Success = false, Error = "You are not a member of that workspace." }, statusCode: 403);
                }

                return Results.Json(Switch(store, signIn, workspace, context.Request));
            }
        });

        var invitations = api.MapGroup("invitations").ForAccounts();

        invitations.MapGet("", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var workspace = CallerOf(context)!.Workspace;
                return store.Invitations.Where(i => i.Workspace == workspace)
                    .OrderByDescending(i => i.CreatedAt)
                    .Select(i => i.ToSummary(BaseUrl(context.Request)))
                    .ToArray();
            }
        });

        invitations.MapPost("", (HttpContext context, CreateInvitationRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var signIn = CallerOf(context)!.SignIn!;
                var email = string.IsNullOrWhiteSpace(body.Email) ? null : body.Email.Trim();
                if (email is not null && !email.Contains('@'))
                {
                    return Error(400, "Enter a valid e-mail address.");
                }

                var invitation = new Invitation
                {
                    Id = Guid.NewGuid(),
                    Workspace = signIn.Workspace,
                    Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
                    Email = email,
                    Message = body.Message,
                    Role = body.Role is "Administrator" or "Operator" ? body.Role : "Member",
                    InvitedBy = signIn.Account.DisplayName,
                    ExpiresAt = DateTimeOffset.UtcNow.AddDays(Math.Clamp(body.ExpiresInDays ?? 7, 1, 90)),
                };
                store.Invitations.Add(invitation);
                NotifyInvitee(store, invitation);
                return Results.Json(invitation.ToSummary(BaseUrl(context.Request)));
            }
        });

        invitations.MapPost("{id:guid}/resend", (HttpContext context, Guid id, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var invitation = store.Invitations.FirstOrDefault(i => i.Id == id && i.Workspace == CallerOf(context)!.Workspace);
                if (invitation is null)
                {
                    return Error(404, "There is no such invitation.");
                }

                if (invitation.Status != "Pending")
                {
                    return Error(409, "Only a pending invitation can be sent again.");
                }

                NotifyInvitee(store, invitation);
                return Results.Json(invitation.ToSummary(BaseUrl(context.Request)));
            }
        });

        invitations.MapDelete("{id:guid}", (HttpContext context, Guid id, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var invitation = store.Invitations.FirstOrDefault(i => i.Id == id && i.Workspace == CallerOf(context)!.Workspace);
                if (invitation is null)
                {
                    return Error(404, "There is no such invitation.");
                }

                if (invitation.Status != "Pending")
                {
                    return Error(409, "Only a pending invitation can be revoked.");
                }

                invitation.RevokedAt = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        var notifications = api.MapGroup("notifications").ForAccounts();

        notifications.MapGet("", (HttpContext context, int? limit, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var account = CallerOf(context)!.Account;
                return store.Notifications.Where(n => n.Account == account)
                    .OrderByDescending(n => n.Id)
                    .Take(Math.Clamp(limit ?? 50, 1, 200))
                    .Select(n => new { n.Id, n.Kind, n.Severity, n.Title, n.Body, n.Link, n.CreatedAt, n.IsRead })
                    .ToArray();
            }
        });

        notifications.MapGet("unread-count", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var account = CallerOf(context)!.Account;
                return new { count = store.Notifications.Count(n => n.Account == account && !n.IsRead) };
            }
        });

        notifications.MapPost("{id:long}/read", (HttpContext context, long id, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var notification = store.Notifications.FirstOrDefault(n => n.Id == id && n.Account == CallerOf(context)!.Account);
                if (notification is null)
                {
                    return Error(404, "There is no such notification.");
                }

                notification.IsRead = true;
                return Results.NoContent();
            }
        });

        notifications.MapPost("read-all", (HttpContext context, ServerStore store) =>
        {
            lock (store.Gate)
            {
                foreach (var notification in store.Notifications.Where(n => n.Account == CallerOf(context)!.Account))
                {
                    notification.IsRead = true;
                }
                return Results.NoContent();
            }
        });
    }

    private static LoginResponse Switch(ServerStore store, SignIn signIn, Workspace workspace, HttpRequest request)
    {
        signIn.Workspace = workspace;
        signIn.Account.LastWorkspaceId = workspace.Id;
        store.Rotate(signIn);
        return store.Tokens(signIn, BaseUrl(request));
    }

    /// <summary>An invitation addressed to someone who already has an account shows in their notifications.</summary>
    private static void NotifyInvitee(ServerStore store, Invitation invitation)
    {
        if (invitation.Email is not null && store.FindAccount(invitation.Email) is { } invitee)
        {
            store.Notify(invitee, "invitation", "Info", $"Invitation to {invitation.Workspace.Name}",
                $"{invitation.InvitedBy} invited you to join as {invitation.Role}. Code: {invitation.Code}", null);
        }
    }
}
