using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace EvnoNo.Agent.Diagnostics;

/// <summary>
/// Learns this machine's public address by asking the STUN servers the server names (a Binding
/// request over UDP, RFC 5389).
/// </summary>
public static class PublicAddress
{
    private const uint MagicCookie = 0x2112_A442;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort XorMappedAddress = 0x0020;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>The first address a server reports, or null when none answers (or none is named).</summary>
    public static async Task<string?> DiscoverAsync(string[]? stunServers, CancellationToken cancellationToken)
    {
        foreach (var server in stunServers ?? [])
        {
            if (!TryParseServer(server, out var host, out var port))
            {
                continue;
            }

            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(Timeout);
                if (await QueryAsync(host, port, timeout.Token).ConfigureAwait(false) is { } address)
                {
                    return address.ToString();
                }
            }
            catch (Exception exception) when (exception is SocketException
                                              || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Unreachable or silent: try the next one.
            }
        }

        return null;
    }

    /// <summary>"host", "host:port", or either after "stun:"; the port defaults to 3478.</summary>
    private static bool TryParseServer(string server, out string host, out int port)
    {
        var text = server.Trim();
        if (text.StartsWith("stun:", StringComparison.OrdinalIgnoreCase))
        {
            text = text[5..];
        }

        port = 3478;
        host = text;
        var colon = text.LastIndexOf(':');
        if (colon > 0 && !text.EndsWith(']') && text.IndexOf(':') == colon)
        {
            host = text[..colon];
            if (!int.TryParse(text[(colon + 1)..], out port))
            {
                return false;
            }
        }

        host = host.Trim('[', ']');
        return host.Length > 0;
    }

    private static async Task<IPAddress?> QueryAsync(string host, int port, CancellationToken cancellationToken)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0)
        {
            return null;
        }

        var target = new IPEndPoint(addresses[0], port);
        using var udp = new UdpClient(target.AddressFamily);

        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        var transaction = RandomNumberGenerator.GetBytes(12);
        transaction.CopyTo(request, 8);
        await udp.SendAsync(request, target, cancellationToken).ConfigureAwait(false);

        while (true)
        {
            var reply = await udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            var buffer = reply.Buffer;
            if (buffer.Length >= 20
                && BinaryPrimitives.ReadUInt16BigEndian(buffer) == BindingSuccess
                && buffer.AsSpan(8, 12).SequenceEqual(transaction))
            {
                return ReadAddress(buffer);
            }
        }
    }

    private static IPAddress? ReadAddress(byte[] message)
    {
        var end = Math.Min(message.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)));
        IPAddress? mapped = null;
        for (var offset = 20; offset + 4 <= end;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset + 2));
            var value = offset + 4;
            if (value + length > end)
            {
                break;
            }

            // Value: reserved byte, family (1 = IPv4, 2 = IPv6), port, address.
            if ((type == XorMappedAddress || type == MappedAddress) && length >= 8)
            {
                var size = message[value + 1] == 1 ? 4 : 16;
                if (length >= 4 + size)
                {
                    var bytes = message.AsSpan(value + 4, size).ToArray();
                    if (type == XorMappedAddress)
                    {
                        // XOR with the magic cookie, then (for IPv6) the transaction id.
                        for (var i = 0; i < size; i++)
                        {
                            bytes[i] ^= message[4 + i];
                        }

                        return new IPAddress(bytes);
                    }

                    mapped ??= new IPAddress(bytes);
                }
            }

            // Attributes are padded to four bytes.
            offset = value + ((length + 3) & ~3);
        }

        return mapped;
    }
}
