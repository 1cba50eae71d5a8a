/*
 * Builds the fixed IPv4 and IPv6 LAN lists once, at type initialization, by sorting and merging
 * them. It derives the Internet list on each call as the gaps between those LAN ranges. Internet
 * depends on Merge having left each LAN list sorted and non-overlapping.
 */
using System.Net;
using System.Net.Sockets;

namespace CalvoVan.Wfp;

/// <summary>
/// IP ranges used for the LAN and Internet traffic classes.
///
/// Address families are never mixed inside one list: every range carries its family, and
/// callers pick the list matching the layer's family.
/// </summary>
public static class NetworkRanges
{
    // LAN (v4): private, loopback, link-local and multicast ranges.
    private static readonly IpRange[] LanV4 = Merge(new[]
    {
        IpRange.FromCidr(IPAddress.Parse("10.0.0.0"), 8),
        IpRange.FromCidr(IPAddress.Parse("127.0.0.0"), 8),
        IpRange.FromCidr(IPAddress.Parse("169.254.0.0"), 16),
        IpRange.FromCidr(IPAddress.Parse("172.16.0.0"), 12),
        IpRange.FromCidr(IPAddress.Parse("192.168.0.0"), 16),
        IpRange.FromCidr(IPAddress.Parse("224.0.0.0"), 8), // multicast
    });

    // LAN (v6): see BuildLanV6.
    private static readonly IpRange[] LanV6 = Merge(BuildLanV6());

    /// <summary>Ranges that are on the local machine or local network for this family.</summary>
    public static IReadOnlyList<IpRange> Lan(bool v6) => v6 ? LanV6 : LanV4;

    /// <summary>The rest of this family: every address outside <see cref="Lan"/>.</summary>
    public static IReadOnlyList<IpRange> Internet(bool v6)
    {
        // UInt128 arithmetic breaks at the top of the IPv6 space: "beyond the end" is 2^128,
        // which does not fit, and an unguarded increment past it wraps to the bottom.
        UInt128 end = v6 ? UInt128.MaxValue : uint.MaxValue;
        var result = new List<IpRange>();
        UInt128 cursor = 0;
        foreach (var range in Lan(v6))
        {
            if (range.From > cursor)
            {
                result.Add(new IpRange(cursor, range.From - 1, v6));
            }
            // The cursor moves just past the current range, but stays at end instead of adding one
            // when the range reaches the top.
            cursor = range.To == end ? end : range.To + 1;
            if (range.To == end)
            {
                return result; // the tail ends at the very top of the family
            }
        }
        // The IPv6 LAN list ends at fff2:ffff:…:ffff, below the top, so its tail runs from fff3::
        // to the maximum address.
        result.Add(new IpRange(cursor, end, v6));
        return result;
    }

    /// <summary>
    /// The IPv6 LAN set: loopback (::1), link-local (fe80::/10), the deprecated site-local
    /// prefix (fec0::/10) and unique local addresses (fc00::/7), plus, for every value of the
    /// multicast flags nibble, the multicast addresses with scope 0 to 2.
    /// </summary>
    private static IEnumerable<IpRange> BuildLanV6()
    {
        yield return IpRange.FromCidr(IPAddress.IPv6Loopback, 128);
        yield return IpRange.FromCidr(IPAddress.Parse("fe80::"), 10);
        yield return IpRange.FromCidr(IPAddress.Parse("fec0::"), 10);
        yield return IpRange.FromCidr(IPAddress.Parse("fc00::"), 7); // unique local

        // Each pass covers ffX0:: through ffX2:ffff:…:ffff for flags nibble X; for X = 0 that is
        // ff00:: to ff02:ffff:…:ffff.
        for (int flags = 0; flags < 16; flags++)
        {
            var flagsBytes = new byte[16];
            flagsBytes[0] = 0xff;
            flagsBytes[1] = (byte)(flags << 4);
            var start = IpRange.ToNumber(new IPAddress(flagsBytes));
            flagsBytes[1] = (byte)((flags << 4) | 2);
            // OR-ing in the low 112 bits sets every bit after the first 16, which is the part that
            // follows the flags and scope.
            var end = IpRange.ToNumber(new IPAddress(flagsBytes)) | ((UInt128.One << 112) - 1);
            yield return new IpRange(start, end, true);
        }
    }

    /// <summary>Sorts and merges touching or overlapping ranges.</summary>
    private static IpRange[] Merge(IEnumerable<IpRange> ranges)
    {
        var sorted = ranges.OrderBy(r => r.From).ToList();
        var result = new List<IpRange>();
        foreach (var range in sorted)
        {
            // Ranges merge when they overlap or touch: fe80::/10 ends at febf:ffff:… and fec0::/10
            // starts at fec0::, so they become one range.
            if (result.Count > 0 && range.From <= result[^1].To + 1)
            {
                var last = result[^1];
                result[^1] = last with { To = range.To > last.To ? range.To : last.To };
            }
            else
            {
                result.Add(range);
            }
        }
        return result.ToArray();
    }
}
