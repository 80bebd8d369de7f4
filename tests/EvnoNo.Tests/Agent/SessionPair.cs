using System.Net;
using System.Net.Sockets;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Session;
using EvnoNo.Agent.Transport;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;

namespace EvnoNo.Tests.Agent;

/// <summary>
/// A viewer and a host joined over a loopback TCP pair the way the agent joins them: handshake,
/// password challenge, the host's decision, then both sessions running.
/// </summary>
internal sealed class SessionPair : IAsyncDisposable
{
    public required ViewerSession Viewer { get; init; }
    public required HostSession Host { get; init; }
    public string? Failure { get; init; }
    public Task<string>? HostRun { get; private set; }
    public Task? ViewerRun { get; private set; }

    public static async Task<(FrameChannel Viewer, FrameChannel Host)> ConnectAsync()
    {
        // Port 0 lets the OS pick a free loopback port. Stopping the listener leaves already
        // accepted sockets open.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // The connect is started but not awaited until the accept returns.
        var connecting = client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptSocketAsync();
        await connecting;
        // With ownsSocket true, disposing a channel's stream also closes its socket.
        return (new FrameChannel(new NetworkStream(client, ownsSocket: true)), new FrameChannel(new NetworkStream(server, ownsSocket: true)));
    }

    /// <param name="password">What the viewer offers; null offers no proof.</param>
    /// <param name="grant">The host's decision for how the viewer proved itself; null refuses.</param>
    public static async Task<SessionPair> OpenAsync(
        AgentSettings settings, string? sessionPasswordHash, string? password,
        Func<HostSession.ViewerProof, SessionPermissions?> grant, CancellationToken cancellationToken)
    {
        // Connected before either side speaks, because each handshake step waits on the other
        // side's reply.
        var (viewerChannel, hostChannel) = await ConnectAsync();

        // The host runs on its own task so both handshakes proceed at once; run one after the
        // other, each would wait forever for the other.
        var hosting = Task.Run(async () =>
        {
            var handshake = await SessionHandshake.PerformAsHostAsync(
                hostChannel, DeviceIdentity.Generate(), "Host PC", HostSession.DescribePlatform(), _ => true, cancellationToken);
            var host = new HostSession(hostChannel, handshake, settings, "session-1");
            var proof = await host.ChallengeAsync(sessionPasswordHash, true, cancellationToken);
            // Null from grant refuses. The refusal reason depends on whether the viewer's proof
            // was wrong or the user declined.
            if (grant(proof) is { } permissions)
            {
                await host.AcceptAsync(permissions, cancellationToken);
            }
            else
            {
                await host.RefuseAsync(proof == HostSession.ViewerProof.Wrong ? "Wrong password." : "The user declined.", cancellationToken);
            }
            return host;
        }, cancellationToken);

        var handshake = await SessionHandshake.PerformAsViewerAsync(
            viewerChannel, DeviceIdentity.Generate(), "Viewer", null, "ticket", null, cancellationToken);
        var viewer = new ViewerSession(viewerChannel, TransportMode.Direct);
        // The ephemeral keys from the handshake go into authentication; a pair from another
        // handshake would not match the host's.
        var failure = await viewer.AuthenticateAsync(
            handshake.Challenge, password, handshake.ViewerEphemeralKey, handshake.HostEphemeralKey, cancellationToken);

        // The host task is awaited only after the viewer finishes authenticating, so a host-side
        // exception surfaces here.
        return new SessionPair { Viewer = viewer, Host = await hosting, Failure = failure };
    }

    /// <summary>Starts both sides' session loops.</summary>
    public void Run(CancellationToken cancellationToken)
    {
        HostRun = Host.RunAsync(cancellationToken);
        ViewerRun = Viewer.RunAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Ending the viewer first lets the host's loop finish. Each wait throws TimeoutException
        // after 10 s, and runs only if Run was called.
        await Viewer.EndAsync();
        if (HostRun is not null) await HostRun.WaitAsync(TimeSpan.FromSeconds(10));
        await Host.DisposeAsync();
        if (ViewerRun is not null) await ViewerRun.WaitAsync(TimeSpan.FromSeconds(10));
        await Viewer.DisposeAsync();
    }
}
