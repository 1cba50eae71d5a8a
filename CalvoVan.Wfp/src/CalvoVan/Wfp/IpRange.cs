using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace CalvoVan.Wfp;

/// <summary>
/// An inclusive IPv4 or IPv6 address range, normalized to an integer span. <para>
/// Range values can be supplied as a CIDR network or as an explicit from/to pair.
/// </para></summary>
public readonly record struct IpRange(UInt128 From, UInt128 To, Boolean IsV6)
{
    /// <summary>Creates a range from a network address and a prefix length.</summary>
    public static IpRange FromCidr(IPAddress address, Int32 prefixLength)
    {
        var isV6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        var bits = isV6 ? 128 : 32;

        var value = ToNumber(address);
        var hostBits = bits - prefixLength;
        var hostMask = hostBits >= 128 ? UInt128.MaxValue : (UInt128.One << hostBits) - UInt128.One;
        var from = value & ~hostMask;
        var to = from | hostMask;

        if (!isV6)
        {
            // Keep the IPv4 upper bound within 32 bits.
            to &= uint.MaxValue;
        }

        return new IpRange(from, to, isV6);
    }

    /// <summary>Converts a normalized IPv4 or IPv6 address to a single integer value.</summary>
    public static UInt128 ToNumber(IPAddress address)
    {
        Span<byte> bytes = stackalloc byte[16];
        if (!address.TryWriteBytes(bytes, out var length))
        {
            throw new ArgumentException("Unsupported address.", nameof(address));
        }

        UInt128 number = 0;
        for (var index = 0; index < length; index++)
        {
            number = (number << 8) | bytes[index];
        }

        return number;
    }

    /// <summary>Returns <see langword="true"/> when the address is inside the range.</summary>
    public Boolean Contains(IPAddress address)
    {
        if ((address.AddressFamily == AddressFamily.InterNetworkV6) != IsV6)
        {
            return false;
        }

        var value = ToNumber(address);
        return value >= From && value <= To;
    }

    /// <summary/>
    public IPAddress FromAddress => ToAddress(From, IsV6);

    /// <summary/>
    public IPAddress ToAddressValue => ToAddress(To, IsV6);

    /// <summary>Converts a normalized value back to an <see cref="IPAddress"/>.</summary>
    public static IPAddress ToAddress(UInt128 value, Boolean v6)
    {
        var length = v6 ? 16 : 4;
        var bytes = new Byte[length];
        for (var index = length - 1; index >= 0; index--)
        {
            bytes[index] = (Byte)(value & 0xff);
            value >>= 8;
        }

        return new IPAddress(bytes);
    }
}
