using System.Net;
using System.Net.Sockets;
using CalvoVan.Network.Capture;

namespace CalvoVan.Network.Divert;

/// <summary>Opens the production capture feed: sniffed copies from the packet divert driver.</summary>
public static class CaptureFeedFactory
{
    /// <summary>
    /// Opens the driver for copies of the packets that match <paramref name="filter"/> and, when
    /// <paramref name="localAddress"/> is given, travel from or to that address.
    /// </summary>
    /// <exception cref="DllNotFoundException">The driver's user-mode library is not installed.</exception>
    /// <exception cref="IOException">The driver refused the filter or the capture.</exception>
    public static IPacketFeed Create(IPAddress? localAddress, CaptureFilter filter)
    {
        var expression = filter.Expression;
        if (localAddress is not null)
        {
            var family = localAddress.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : "ip";
            expression = $"({expression}) and ({family}.SrcAddr == {localAddress} or {family}.DstAddr == {localAddress})";
        }

        return new DivertPacketFeed(expression);
    }
}
