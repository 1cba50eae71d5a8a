/*
 * Turns MAC address text into a Wake-on-LAN packet and sends it over UDP. SendAsync parses the
 * text with TryParseMac and builds the 102-byte packet. It then either sends to the endpoints the
 * caller gives, through one socket, or walks the IPv4 addresses of each up, non-loopback interface
 * and derives each subnet broadcast with BroadcastOf. The returned count is the number of
 * datagrams sent, so zero means no target or usable interface address was found.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CalvoVan.Diagnostics.Tools;

/// <summary>
/// Wake-on-LAN: the magic packet (six bytes 0xFF followed by the target MAC address sixteen times) sent to broadcast.
/// </summary>
public static class WakeOnLan
{
    /// <summary>Parses 001122334455, 00-11-22-33-44-55 or 00:11:22:33:44:55.</summary>
    public static bool TryParseMac(string text, out byte[] mac)
    {
        // The out array must be assigned on every path, so failures leave it empty rather than
        // null.
        mac = [];
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Colons, hyphens, dots and whitespace are stripped, so "00:11:22:33:44:55" becomes
        // "001122334455". Mixed separators such as "00-11:22" are accepted too.
        var hex = Regex.Replace(text.Trim(), "[:\\-.\\s]", string.Empty);
        // Twelve hex digits of either case yield exactly six bytes; anything else is rejected
        // before Convert.FromHexString can throw.
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit))
            return false;
        mac = Convert.FromHexString(hex);
        return true;
    }

    public static byte[] BuildMagicPacket(byte[] mac)
    {
        if (mac.Length != 6)
            throw new ArgumentException("A MAC address has six bytes.", nameof(mac));
        // 6 + 16 * 6 = 102 bytes.
        var packet = new byte[6 + (16 * 6)];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var i = 0; i < 16; i++)
            mac.CopyTo(packet, 6 + (i * 6));
        return packet;
    }

    public static IPAddress BroadcastOf(IPAddress address, IPAddress mask)
    {
        var a = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        var broadcast = new byte[4];
        for (var i = 0; i < 4; i++)
            broadcast[i] = (byte)(a[i] | ~m[i]);
        return new IPAddress(broadcast);
    }

    /// <summary>Sends the packet to the given targets, or else to the broadcast address of every operational interface on ports 9 and 7.</summary>
    public static async Task<int> SendAsync(string macText,
        IReadOnlyList<IPEndPoint>? targets = null, CancellationToken cancellationToken = default)
    {
        if (!TryParseMac(macText, out var mac))
            throw new ArgumentException("The MAC address is not valid.", nameof(macText));
        var packet = BuildMagicPacket(mac);
        var sent = 0;

        // When explicit targets are given, one socket is reused for all of them. A SocketException
        // here propagates to the caller, unlike in the interface path below.
        if (targets is not null)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                EnableBroadcast = true
            };
            foreach (var target in targets)
            {
                await socket.SendToAsync(packet, SocketFlags.None, target, cancellationToken)
                    .ConfigureAwait(false);
                sent++;
            }

            return sent;
        }

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                                 && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(u =>
                         u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask is not null))
            {
                try
                {
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                    {
                        EnableBroadcast = true
                    };
                    // Binding to the interface's own address makes that address the source of each
                    // datagram sent from this socket.
                    socket.Bind(new IPEndPoint(unicast.Address, 0));
                    // The ! is sound because the filter above drops addresses without an IPv4
                    // mask.
                    var broadcast = BroadcastOf(unicast.Address, unicast.IPv4Mask!);
                    // Each address yields two datagrams, one to port 9 and one to port 7.
                    foreach (var port in new[] { 9, 7 })
                    {
                        await socket
                            .SendToAsync(packet, SocketFlags.None, new IPEndPoint(broadcast, port),
                                cancellationToken).ConfigureAwait(false);
                        sent++;
                    }
                }
                catch (SocketException)
                {
                    // The interface does not accept broadcast, the other addresses are tried anyway.
                }
            }
        }

        // Only SocketException is swallowed per address, so cancellation still ends the whole
        // send.
        return sent;
    }
}
