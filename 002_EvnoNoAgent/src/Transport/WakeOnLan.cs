using System.Net;
using System.Net.Sockets;

namespace EvnoNo.Agent.Transport;

/// <summary>Wakes a sleeping machine on the local network with a magic packet.</summary>
public static class WakeOnLan
{
    private const int Port = 9;

    /// <summary>
    /// The address as <c>00:11:22:33:44:55</c>, from any of the usual spellings (colons, dashes,
    /// dots or none); null when it is not a MAC address.
    /// </summary>
    public static string? Normalise(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        var hex = new string(mac.Where(c => c is not (':' or '-' or '.' or ' ')).ToArray());
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
        {
            return null;
        }

        return string.Join(':', Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
    }

    /// <summary>
    /// Sends the magic packet to <paramref name="broadcast"/> (the limited broadcast address when
    /// none is given). False when the address is not valid or the packet could not be sent.
    /// </summary>
    public static async Task<bool> SendAsync(string? mac, string? broadcast)
    {
        if (Normalise(mac) is not { } normalised)
        {
            return false;
        }

        var target = IPAddress.Broadcast;
        if (!string.IsNullOrWhiteSpace(broadcast) && !IPAddress.TryParse(broadcast.Trim(), out target))
        {
            return false;
        }

        // Six 0xFF bytes, then the MAC address sixteen times.
        var address = Convert.FromHexString(normalised.Replace(":", string.Empty));
        var packet = new byte[6 + 16 * address.Length];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (var i = 0; i < 16; i++)
        {
            address.CopyTo(packet, 6 + i * address.Length);
        }

        try
        {
            using var udp = new UdpClient(target.AddressFamily) { EnableBroadcast = true };
            await udp.SendAsync(packet, new IPEndPoint(target, Port)).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
