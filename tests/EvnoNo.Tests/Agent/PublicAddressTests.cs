using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using EvnoNo.Agent.Diagnostics;
using Xunit;

namespace EvnoNo.Tests.Agent;

public sealed class PublicAddressTests
{
    [Fact(Timeout = 10_000)]
    public async Task TheAddressAStunServerReportsIsTheOneDiscovered()
    {
        var token = TestContext.Current.CancellationToken;
        // An empty server list gives null and sends nothing.
        Assert.Null(await PublicAddress.DiscoverAsync([], token));

        // A STUN server on this machine that says the asker is at 203.0.113.7, the address XORed with the magic cookie.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        var answering = Task.Run(async () =>
        {
            var request = await server.ReceiveAsync(token);
            var reply = new byte[32];
            // A binding success response; 12 is the length of its single attribute, a 4-byte
            // header and an 8-byte value.
            BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 12);
            // Copies the magic cookie and the transaction ID from the request, so the reply
            // matches it.
            request.Buffer.AsSpan(4, 16).CopyTo(reply.AsSpan(4));
            // XOR-MAPPED-ADDRESS with an 8-byte value; byte 25 marks IPv4, and the port bytes stay
            // zero.
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), 0x0020);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(22), 8);
            reply[25] = 1;
            byte[] address = [203, 0, 113, 7];
            for (var i = 0; i < 4; i++)
            {
                // Bytes 4 to 7 now hold the magic cookie copied from the request.
                reply[28 + i] = (byte)(address[i] ^ reply[4 + i]);
            }
            await server.SendAsync(reply, request.RemoteEndPoint, token);
        }, token);

        Assert.Equal("203.0.113.7", await PublicAddress.DiscoverAsync([$"stun:127.0.0.1:{port}"], token));
        await answering;
    }
}
