using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvnoNo.Protocol.Framing;
using EvnoNo.Protocol.Security;
using Xunit;

namespace EvnoNo.Tests.Protocol;

public sealed class FrameChannelTests
{
    [Fact(Timeout = 10_000)]
    public async Task Frames_written_on_one_end_are_read_on_the_other_in_clear_and_sealed()
    {
        var ct = TestContext.Current.CancellationToken;
        // Port 0 lets the OS pick a free loopback port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var viewerSocket = new TcpClient();
        await viewerSocket.ConnectAsync((IPEndPoint)listener.LocalEndpoint, ct);
        using var hostSocket = await listener.AcceptTcpClientAsync(ct);
        await using var viewer = new FrameChannel(viewerSocket.GetStream());
        await using var host = new FrameChannel(hostSocket.GetStream());

        // Large and repetitive, so it also goes through compression.
        var payload = Enumerable.Range(0, 20_000).Select(i => (byte)(i % 7)).ToArray();

        // A non-zero stream id checks that it round-trips.
        await viewer.SendAsync(ChannelId.Video, payload, streamId: 3, cancellationToken: ct);
        using (var frame = await host.ReceiveAsync(ct))
        {
            Assert.NotNull(frame);
            Assert.Equal(ChannelId.Video, frame.Channel);
            Assert.Equal((ushort)3, frame.StreamId);
            Assert.Equal(payload, frame.ToArray());
        }
        // Fewer bytes on the wire than the payload, header included, shows that compression was
        // used.
        Assert.True(viewer.BytesSent < payload.Length);

        var secret = RandomNumberGenerator.GetBytes(32);
        var viewerNonce = RandomNumberGenerator.GetBytes(32);
        var hostNonce = RandomNumberGenerator.GetBytes(32);
        // Each side gets its own copy of the secret. The nonces are shared, and only the role
        // differs between the two ends.
        viewer.Crypto = SessionCrypto.Derive(secret.ToArray(), viewerNonce, hostNonce, SessionRole.Viewer);
        host.Crypto = SessionCrypto.Derive(secret.ToArray(), viewerNonce, hostNonce, SessionRole.Host);

        await viewer.SendAsync(ChannelId.Control, payload, cancellationToken: ct);
        // Both directions are sent before either end reads, so sealed frames cross in both
        // directions on one connection.
        await host.SendAsync(ChannelId.Chat, "hello"u8.ToArray(), cancellationToken: ct);
        using (var frame = await host.ReceiveAsync(ct))
        {
            Assert.Equal(ChannelId.Control, frame!.Channel);
            Assert.Equal(payload, frame.ToArray());
        }
        using (var frame = await viewer.ReceiveAsync(ct))
        {
            Assert.Equal(ChannelId.Chat, frame!.Channel);
            Assert.Equal("hello"u8.ToArray(), frame.ToArray());
        }
    }
}
