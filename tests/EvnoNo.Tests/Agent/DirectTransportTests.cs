using System.Net;
using System.Net.Sockets;
using System.Reflection;
using EvnoNo.Agent.Transport;
using EvnoNo.Protocol.Contracts;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class DirectTransportTests
{
    [Fact(Timeout = 30_000)]
    public async Task AViewerReachesTheHostDirectlyPastAPeerThatIsNotOne()
    {
        var token = TestContext.Current.CancellationToken;
        await using var listener = new DirectTransportListener(0);

        // Something else listening, tried first: it takes the connection but never answers the preamble.
        using var stranger = new TcpListener(IPAddress.Loopback, 0);
        stranger.Start();
        var strangerPort = ((IPEndPoint)stranger.LocalEndpoint).Port;

        var accepting = listener.AcceptAsync(token);
        var connection = new ConnectResponse
        {
            Success = true,
            Candidates =
            [
                new IceCandidate { Type = "host", Address = "127.0.0.1", Port = strangerPort, Priority = 200 },
                new IceCandidate { Type = "host", Address = "127.0.0.1", Port = listener.Port, Priority = 100 },
            ],
        };

        var transport = await TransportNegotiator.ConnectAsync(connection, "ticket", allowDirect: true, token);
        await using var hostSide = await accepting;

        Assert.Equal(TransportMode.Direct, transport.Mode);
        Assert.Equal($"127.0.0.1:{listener.Port}", transport.Description);
        Assert.NotNull(hostSide);

        // Past the preamble the stream is the session's own, both ways.
        await transport.Stream.WriteAsync(new byte[] { 1, 2, 3 }, token);
        var received = new byte[3];
        await hostSide.ReadExactlyAsync(received, token);
        Assert.Equal(new byte[] { 1, 2, 3 }, received);
        await hostSide.WriteAsync(new byte[] { 4 }, token);
        Assert.Equal(4, transport.Stream.ReadByte());
        await transport.Stream.DisposeAsync();
    }

    [Fact(Timeout = 30_000)]
    public async Task TheTurnRelayKeepsTryingAfterTheServerListTimesOut()
    {
        var asked = 0;
        // An HttpClient whose own timeout ran out throws TaskCanceledException, with the relay's token still live.
        await using var relay = new TurnRelayHost(_ =>
        {
            asked++;
            return Task.FromException<TurnCredential[]>(new TaskCanceledException("The request timed out."));
        });
        relay.Start();

        // The round counts as failed and the loop waits for the next one rather than having ended.
        var loop = (Task)typeof(TurnRelayHost).GetField("_loop", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(relay)!;
        Assert.Equal(1, asked);
        Assert.False(loop.IsCompleted);
    }
}
