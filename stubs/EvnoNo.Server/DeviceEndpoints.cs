// Stand-in for the EvnoNo server, which is not part of this repository: devices, the brokering of
// a session between a viewer and a host over the hub, and the session history.

using EvnoNo.Protocol.Contracts;
using Microsoft.AspNetCore.SignalR;
using static EvnoNo.Server.StandInServer;

namespace EvnoNo.Server;

public static class DeviceEndpoints
{
    /// <summary>How long a viewer waits for the host's answer; its own HTTP timeout is 30 s.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(20);

    public static void Map(RouteGroupBuilder api)
    {
        var devices = api.MapGroup("devices").ForAccounts();

        devices.MapPost("register", (HttpContext context, RegisterDeviceRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var caller = CallerOf(context)!;
                var device = store.DeviceForKey(body.IdentityKey, body.MachineName, body.Platform);
                // Registering under an account moves the machine into the account's current workspace.
                device.Workspace = caller.Workspace;
                device.Owner = caller.Account;
                device.OsVersion = body.OsVersion;
                device.AppVersion = body.AppVersion;
                device.UnattendedPasswordHash = body.UnattendedPasswordHash;
                device.Inventory = body.Inventory ?? device.Inventory;
                device.LastKnownAddress = context.Connection.RemoteIpAddress?.ToString();
                return store.Summarise(device);
            }
        });

        devices.MapGet("", (HttpContext context, string? search, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var workspace = CallerOf(context)!.Workspace;
                var digits = new string((search ?? "").Where(char.IsAsciiDigit).ToArray());
                return store.Devices.Values
                    .Where(d => d.Workspace == workspace)
                    .Where(d => string.IsNullOrWhiteSpace(search)
                                || d.MachineName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                                || (d.Alias?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false)
                                || (digits.Length > 0 && d.NumericId.Contains(digits)))
                    .OrderBy(d => d.Alias ?? d.MachineName, StringComparer.OrdinalIgnoreCase)
                    .Select(store.Summarise)
                    .ToArray();
            }
        });

        devices.MapPatch("{deviceId}", (HttpContext context, string deviceId, UpdateDeviceRequest body, ServerStore store) =>
        {
            lock (store.Gate)
            {
                if (!store.Devices.TryGetValue(deviceId, out var device) || device.Workspace != CallerOf(context)!.Workspace)
                {
                    return Error(404, "There is no such device in this workspace.");
                }

                if (body.Alias is not null)
                {
                    device.Alias = string.IsNullOrWhiteSpace(body.Alias) ? null : body.Alias.Trim();
                }
                device.GroupId = body.GroupId ?? device.GroupId;
                device.Tags = body.Tags ?? device.Tags;
                if (body.UnattendedAccessEnabled is false)
                {
                    device.UnattendedPasswordHash = null;
                }
                device.UnattendedPasswordHash = body.UnattendedPasswordHash ?? device.UnattendedPasswordHash;
                return Results.Json(store.Summarise(device));
            }
        });

        devices.MapDelete("{deviceId}", (HttpContext context, string deviceId, ServerStore store) =>
        {
            lock (store.Gate)
            {
                if (!store.Devices.TryGetValue(deviceId, out var device) || device.Workspace != CallerOf(context)!.Workspace)
                {
                    return Error(404, "There is no such device in this workspace.");
                }

                store.Devices.Remove(deviceId);
                return Results.NoContent();
            }
        });

        api.MapPost("connect", ConnectAsync).RequireAuthorization();
        api.MapPost("connect/invite", Invite).RequireAuthorization();

        api.MapGroup("sessions").ForAccounts().MapGet("", (HttpContext context, int? page, int? pageSize, ServerStore store) =>
        {
            lock (store.Gate)
            {
                var caller = CallerOf(context)!;
                var size = Math.Clamp(pageSize ?? 50, 1, 200);
                var number = Math.Max(page ?? 1, 1);
                var mine = store.Sessions.Values
                    .Where(s => s.Accepted && (s.Workspace == caller.Workspace
                                               || s.Viewer.Workspace == caller.Workspace || s.Host.Workspace == caller.Workspace))
                    .OrderByDescending(s => s.StartedAt)
                    .ToList();
                return new PagedResult<SessionRecord>
                {
                    Items = mine.Skip((number - 1) * size).Take(size).Select(s => s.ToRecord()).ToArray(),
                    Total = mine.Count,
                    Page = number,
                    PageSize = size,
                };
            }
        });
    }

    /// <summary>
    /// Offers the session to the target over the hub and answers the viewer with the host's
    /// reply. Takes the account body (targetDevice, publicAddress) and the anonymous one
    /// (targetDeviceId, sourcePublicIp).
    /// </summary>
    private static async Task<IResult> ConnectAsync(
        HttpContext context, ConnectBody body, ServerStore store, IHubContext<SignalingHub> hub)
    {
        var caller = CallerOf(context)!;
        var target = body.TargetDevice ?? body.TargetDeviceId;
        BrokeredSession session;
        SignalingHub.IncomingSessionOffer offer;
        lock (store.Gate)
        {
            if (string.IsNullOrWhiteSpace(target) || body.SourceDeviceId is null)
            {
                return Results.Json(new ConnectResponse { Success = false, Error = "Enter the ID of the device to connect to." }, statusCode: 400);
            }

            if (!store.Devices.TryGetValue(body.SourceDeviceId, out var viewer)
                || (caller.AnonymousDevice is { } own ? own != viewer : viewer.Workspace != caller.Workspace))
            {
                return Results.Json(new ConnectResponse { Success = false, Error = "This machine is not registered with the server." }, statusCode: 403);
            }

            // A blocked machine reaches no one and no one reaches it; the client shows the reason.
            if (store.Blocked.TryGetValue(viewer.NumericId, out var viewerBlock))
            {
                return Results.Json(new ConnectResponse { Success = false, Error = viewerBlock.Reason }, statusCode: 403);
            }

            var host = store.ResolveTarget(target, caller.Workspace);
            if (host is null)
            {
                return Results.Json(new ConnectResponse { Success = false, Error = "No device has that ID." }, statusCode: 404);
            }

            if (host == viewer)
            {
                return Results.Json(new ConnectResponse { Success = false, TargetOnline = true, Error = "This is the ID of this machine." }, statusCode: 400);
            }

            if (store.Blocked.TryGetValue(host.NumericId, out var hostBlock))
            {
                return Results.Json(new ConnectResponse { Success = false, TargetOnline = host.Connections.Count > 0, Error = hostBlock.Reason }, statusCode: 403);
            }

            if (host.Connections.Count == 0)
            {
                // No error text: the client says "That device is offline." itself.
                return Results.Json(new ConnectResponse { Success = false, TargetOnline = false }, statusCode: 409);
            }

            var id = Guid.NewGuid().ToString();
            session = new BrokeredSession
            {
                Id = id,
                Ticket = store.IssueTicket(id, host, viewer),
                Viewer = viewer,
                Host = host,
                Workspace = caller.Workspace,
                InitiatedByUser = caller.Account?.DisplayName ?? string.Empty,
            };
            store.Sessions[session.Id] = session;

            var request = context.Request;
            var address = context.Connection.RemoteIpAddress?.ToString();
            offer = new SignalingHub.IncomingSessionOffer
            {
                SessionId = session.Id,
                ViewerDeviceId = viewer.Id,
                ViewerIdentityKey = viewer.IdentityKey,
                ViewerDeviceName = viewer.Alias ?? viewer.MachineName,
                ViewerUserName = caller.Account?.DisplayName ?? string.Empty,
                ViewerCandidates = viewer.Candidates,
                ViewerAddresses = new[] { body.PublicAddress ?? body.SourcePublicIp, address }
                    .Where(a => !string.IsNullOrEmpty(a)).Distinct().ToArray()!,
                RelayUrl = $"{(request.IsHttps ? "wss" : "ws")}://{request.Host}{request.PathBase}/relay/{session.Id}",
                SessionTicket = session.Ticket,
                UnattendedAllowed = host.UnattendedPasswordHash is not null,
                ExpiresAt = DateTimeOffset.UtcNow + AnswerTimeout,
            };
        }

        await hub.Clients.Group(SignalingHub.DeviceGroup(session.Host.Id)).SendAsync("IncomingSession", offer, context.RequestAborted);

        (bool Accepted, string? Reason, IceCandidate[] Candidates) answer;
        try
        {
            answer = await session.Answer.Task.WaitAsync(AnswerTimeout, context.RequestAborted);
        }
        catch (TimeoutException)
        {
            answer = (false, "The device did not answer.", []);
        }

        lock (store.Gate)
        {
            if (!answer.Accepted)
            {
                store.Sessions.Remove(session.Id);
                return Results.Json(new ConnectResponse { Success = false, TargetOnline = true, Error = answer.Reason }, statusCode: 409);
            }

            session.Accepted = true;
            return Results.Json(new ConnectResponse
            {
                Success = true,
                SessionTicket = session.Ticket,
                SessionId = session.Id,
                TargetIdentityKey = session.Host.IdentityKey,
                Candidates = answer.Candidates.Length > 0 ? answer.Candidates : session.Host.Candidates,
                RelayUrl = offer.RelayUrl,
                TargetOnline = true,
                UnattendedAccessAvailable = offer.UnattendedAllowed,
            });
        }
    }

    /// <summary>Asks an online device to connect back to the caller; the answer is the state right now.</summary>
    private static async Task<IResult> Invite(
        HttpContext context, SessionInvitationRequest body, ServerStore store, IHubContext<SignalingHub> hub)
    {
        var caller = CallerOf(context)!;
        SessionInvitationNotice notice;
        Device host;
        lock (store.Gate)
        {
            if (!store.Devices.TryGetValue(body.SourceDeviceId, out var viewer)
                || (caller.AnonymousDevice is { } own ? own != viewer : viewer.Workspace != caller.Workspace))
            {
                return Results.Json(new SessionInvitationResponse { Success = false, Error = "This machine is not registered with the server." }, statusCode: 403);
            }

            if (store.ResolveTarget(body.TargetDevice, caller.Workspace) is not { } target)
            {
                return Results.Json(new SessionInvitationResponse { Success = false, Error = "No device has that ID." }, statusCode: 404);
            }

            host = target;
            if (host.Connections.Count == 0)
            {
                return Results.Json(new SessionInvitationResponse
                {
                    Success = false, TargetOnline = false, TargetName = host.Alias ?? host.MachineName, Error = "That device is offline.",
                }, statusCode: 409);
            }

            notice = new SessionInvitationNotice
            {
                InvitationId = Guid.NewGuid().ToString(),
                FromNumericId = viewer.NumericId,
                FromName = caller.Account is { } account ? $"{account.DisplayName} ({viewer.MachineName})" : viewer.MachineName,
                FromFingerprint = ServerStore.FingerprintOf(viewer.IdentityKey),
                Message = body.Message,
                Permissions = body.Permissions,
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(body.ExpiresInSeconds, 10, 3600)),
            };
        }

        await hub.Clients.Group(SignalingHub.DeviceGroup(host.Id)).SendAsync("SessionInvitation", notice, context.RequestAborted);
        return Results.Json(new SessionInvitationResponse
        {
            Success = true, TargetOnline = true, TargetName = host.Alias ?? host.MachineName, TargetIdentityKey = host.IdentityKey,
        });
    }

    /// <summary>Both shapes of the connect body: the account client's and the anonymous device's.</summary>
    private sealed record ConnectBody(
        string? TargetDevice, string? TargetDeviceId, string? SourceDeviceId, string? PublicAddress, string? SourcePublicIp);
}
