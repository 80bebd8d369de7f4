using System.Net;
using System.Net.Sockets;
using EvnoNo.Protocol.Turn;

namespace EvnoNo.Agent.Diagnostics;

/// <summary>
/// Learns this machine's public address by asking the STUN servers the server names (a Binding
/// request over UDP, RFC 5389).
/// </summary>
public static class PublicAddress
{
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

        var request = StunMessage.Request(StunMessage.Binding);
        await udp.SendAsync(request.Encode(null), target, cancellationToken).ConfigureAwait(false);

        while (true)
        {
            var reply = await udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            StunMessage? response;
            try
            {
                response = await StunMessage.ReadAsync(new MemoryStream(reply.Buffer), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is TurnException or IOException)
            {
                // Not a STUN message: keep waiting for the answer.
                continue;
            }

            if (response is not null
                && response.Type == (StunMessage.Binding | StunMessage.SuccessClass)
                && response.TransactionId.AsSpan().SequenceEqual(request.TransactionId))
            {
                // XOR-MAPPED-ADDRESS, else the plain MAPPED-ADDRESS older servers send: reserved
                // byte, family, port, address.
                return response.GetXorAddress(StunMessage.XorMappedAddress)?.Address
                    ?? (response.Get(StunMessage.MappedAddress) is { Length: 8 or 20 } mapped ? new IPAddress(mapped.AsSpan(4)) : null);
            }
        }
    }
}
