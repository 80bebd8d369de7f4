// Stand-in for the EvnoNo server, which is not part of this repository: the signalling hub each
// device keeps open at /hubs/signaling?deviceId=… — presence, candidates, and the host's answers
// to the sessions offered to it.

using EvnoNo.Protocol.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace EvnoNo.Server;

public sealed class SignalingHub(ServerStore store) : Hub
{
    public static string DeviceGroup(string deviceId) => "device:" + deviceId;
    public const string AccountsGroup = "accounts";
    public const string AnonymousGroup = "anonymous";

    /// <summary>The server's copy of the offer a host gets (the agent's IncomingSessionOffer).</summary>
    public sealed record IncomingSessionOffer
    {
        public required string SessionId { get; init; }
        public required string ViewerDeviceId { get; init; }
        public required string ViewerIdentityKey { get; init; }
        public required string ViewerDeviceName { get; init; }
        public required string ViewerUserName { get; init; }
        public IceCandidate[] ViewerCandidates { get; init; } = [];
        public string[] ViewerAddresses { get; init; } = [];
        public required string RelayUrl { get; init; }
        public string SessionTicket { get; init; } = string.Empty;
        public bool UnattendedAllowed { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
    }

    private Device Device => (Device)Context.Items[typeof(Device)]!;

    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext()!;
        var caller = StandInServer.CallerOf(http)!;
        var deviceId = http.Request.Query["deviceId"].ToString();
        Device? device;
        lock (store.Gate)
        {
            // A token speaks for its own anonymous device, or for the devices of its workspace.
            device = store.Devices.GetValueOrDefault(deviceId);
            if (device is not null && (caller.AnonymousDevice is { } own ? own == device : device.Workspace == caller.Workspace))
            {
                device.Connections.Add(Context.ConnectionId);
                device.LastSeenAt = DateTimeOffset.UtcNow;
            }
            else
            {
                device = null;
            }
        }

        if (device is null)
        {
            throw new HubException("This device is not registered to this account.");
        }

        Context.Items[typeof(Device)] = device;
        await Groups.AddToGroupAsync(Context.ConnectionId, DeviceGroup(device.Id));
        await Groups.AddToGroupAsync(Context.ConnectionId, caller.SignIn is null ? AnonymousGroup : AccountsGroup);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(typeof(Device), out var item) && item is Device device)
        {
            lock (store.Gate)
            {
                device.Connections.Remove(Context.ConnectionId);
                device.LastSeenAt = DateTimeOffset.UtcNow;
            }
        }
        return Task.CompletedTask;
    }

    public void Heartbeat()
    {
        lock (store.Gate)
        {
            Device.LastSeenAt = DateTimeOffset.UtcNow;
        }
    }

    public void ReportCandidates(IceCandidate[] candidates)
    {
        lock (store.Gate)
        {
            Device.Candidates = candidates;
        }
    }

    /// <summary>The host's reply to an offer, which completes the viewer's waiting connect request.</summary>
    public void AnswerSession(string sessionId, bool accepted, string? reason, IceCandidate[] hostCandidates)
    {
        BrokeredSession? session;
        lock (store.Gate)
        {
            session = store.Sessions.GetValueOrDefault(sessionId);
        }

        if (session is null || session.Host != Device)
        {
            throw new HubException("There is no such session for this device.");
        }

        session.Answer.TrySetResult((accepted, reason, hostCandidates));
    }

    public async Task ForwardCandidates(string sessionId, IceCandidate[] candidates)
    {
        if (Peer(sessionId) is { } peer)
        {
            await Clients.Group(DeviceGroup(peer.Id)).SendAsync("PeerCandidates", sessionId, candidates);
        }
    }

    public void ReportSessionStats(string sessionId, long bytes, int fileTransfers, string transport)
    {
        lock (store.Gate)
        {
            if (store.Sessions.GetValueOrDefault(sessionId) is { } session && (session.Viewer == Device || session.Host == Device))
            {
                // The figures are running totals.
                session.BytesTransferred = Math.Max(session.BytesTransferred, bytes);
                session.FileTransferCount = Math.Max(session.FileTransferCount, fileTransfers);
                session.TransportMode = transport;
            }
        }
    }

    /// <summary>Closes the record and tells the other side the session is over.</summary>
    public async Task EndSession(string sessionId, string reason)
    {
        if (Peer(sessionId) is not { } peer)
        {
            return;
        }

        lock (store.Gate)
        {
            var session = store.Sessions[sessionId];
            session.EndedAt ??= DateTimeOffset.UtcNow;
            session.EndReason ??= reason;
        }
        await Clients.Group(DeviceGroup(peer.Id)).SendAsync("SessionCancelled", sessionId, reason);
    }

    /// <summary>The other device of a session this device takes part in.</summary>
    private Device? Peer(string sessionId)
    {
        lock (store.Gate)
        {
            var session = store.Sessions.GetValueOrDefault(sessionId);
            return session?.Viewer == Device ? session.Host : session?.Host == Device ? session.Viewer : null;
        }
    }
}
