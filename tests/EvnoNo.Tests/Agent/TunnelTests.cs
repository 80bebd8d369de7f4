using System.Net;
using System.Net.Sockets;
using EvnoNo.Agent.Client;
using EvnoNo.Agent.Tunnels;
using EvnoNo.Protocol.Messages;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class TunnelTests
{
    [Fact(Timeout = 30_000)]
    public async Task ATunnelCarriesBytesToTheTargetAndBack()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(
            new AgentSettings(), PasswordHasher.Hash("pw"), "pw", _ => new SessionPermissions { AllowTcpTunnels = true }, token);
        // Continuations run asynchronously, so setting the result from the host's event does not
        // resume the test on the host's thread.
        var opened = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before Run so an early open is not missed.
        pair.Host.TunnelOpened += target => opened.TrySetResult(target);
        pair.Run(token);

        // The target, on the host's side: echoes what it gets.
        using var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        var targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
        // Echoes a single receive of up to 64 bytes, enough for the 4-byte "ping".
        var echo = Task.Run(async () =>
        {
            using var socket = await target.AcceptSocketAsync(token);
            var buffer = new byte[64];
            int read = await socket.ReceiveAsync(buffer, token);
            await socket.SendAsync(buffer.AsMemory(0, read), token);
        }, token);

        int localPort = FreePort();
        // Open returns null on success, or otherwise the error.
        Assert.Null(pair.Viewer.Tunnels!.Open(new TunnelDefinition(localPort, "127.0.0.1", targetPort)));

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort, token);
        var stream = client.GetStream();
        await stream.WriteAsync("ping"u8.ToArray(), token);
        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply, token);

        Assert.Equal("ping"u8.ToArray(), reply);
        // The host reports the target as "host:port".
        Assert.Equal($"127.0.0.1:{targetPort}", await opened.Task);
        await echo;
    }

    [Fact(Timeout = 30_000)]
    public async Task ATunnelIsRefusedWhenTheSessionMayNotOpenOne()
    {
        var token = TestContext.Current.CancellationToken;
        await using var pair = await SessionPair.OpenAsync(
            new AgentSettings(), PasswordHasher.Hash("pw"), "pw", _ => new SessionPermissions { AllowTcpTunnels = false }, token);
        pair.Run(token);

        int localPort = FreePort();
        // This port is never reached: the host refuses before connecting.
        Assert.Null(pair.Viewer.Tunnels!.Open(new TunnelDefinition(localPort, "127.0.0.1", 9)));
        using var client = new TcpClient();
        // A local connection makes the viewer ask the host to open the tunnel.
        await client.ConnectAsync(IPAddress.Loopback, localPort, token);

        // The host's refusal comes back as the tunnel's error and the stream closes.
        var status = pair.Viewer.Tunnels.Tunnels.Single();
        while (status.Error is null) await Task.Delay(20, token);
        Assert.Contains("disabled", status.Error);
    }

    /// <summary>
    /// Binds port 0 to learn a free port, then releases it so the tunnel can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
