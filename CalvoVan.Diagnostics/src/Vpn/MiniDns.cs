/*
 * Sends one DNS A-record query over UDP and reads the IPv4 addresses from the reply. QueryAsync
 * builds the query with a random id through BuildQuery and sends it to port 53. It passes the
 * first datagram it receives to ParseARecords, which checks the id and uses SkipName to step over
 * the encoded names. Bind errors, timeouts and malformed replies all give an empty list rather
 * than an exception.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Diagnostics.Vpn;

public static class MiniDns
{
    public static byte[] BuildQuery(string name, ushort id)
    {
        // The header holds the id big-endian, flags with only recursion-desired set, one question
        // and no other records.
        var packet = new List<byte>(512)
        {
            (byte)(id >> 8), (byte)id,
            0x01, 0x00,
            0x00, 0x01,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };
        // "example.com." becomes 7 "example" 3 "com". An empty name, an empty label as in "a..b",
        // or a label over 63 characters throws.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            if (label.Length is > 63 or 0)
            {
                throw new ArgumentException("The name is not valid.", nameof(name));
            }
            packet.Add((byte)label.Length);
            packet.AddRange(Encoding.ASCII.GetBytes(label));
        }
        // A zero byte ends the name, followed by QTYPE 1 (A) and QCLASS 1 (IN).
        packet.AddRange([0, 0x00, 0x01, 0x00, 0x01]);
        return packet.ToArray();
    }

    public static IReadOnlyList<IPAddress> ParseARecords(ReadOnlySpan<byte> packet, ushort id)
    {
        // A reply must have a full header, the same id and the response bit set.
        if (packet.Length < 12 ||
            BinaryPrimitives.ReadUInt16BigEndian(packet) != id ||
            (packet[2] & 0x80) == 0)
        {
            return [];
        }

        var questions = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        var answers = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        var offset = 12;
        for (var i = 0; i < questions; i++)
        {
            offset = SkipName(packet, offset);
            if (offset < 0)
            {
                return [];
            }
            offset += 4;
        }

        var result = new List<IPAddress>();
        // Each answer has its name, then 10 bytes of type, class, TTL and data length, with the
        // length 8 bytes in. Truncated data stops the loop and keeps the addresses found so far.
        for (var i = 0; i < answers && offset >= 0 && offset + 10 <= packet.Length; i++)
        {
            offset = SkipName(packet, offset);
            if (offset < 0 || offset + 10 > packet.Length)
            {
                break;
            }
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var size = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]);
            offset += 10;
            if (offset + size > packet.Length)
            {
                break;
            }
            // Only type-1 records with 4 data bytes are kept; other records are stepped over by
            // their length.
            if (type == 1 && size == 4)
            {
                result.Add(new IPAddress(packet.Slice(offset, 4)));
            }
            offset += size;
        }
        return result;
    }

    /// <summary>
    /// Returns the offset just past a name, or -1 if the name runs off the end. A byte with both
    /// top bits set starts a two-byte pointer, which is not followed. For 03 'c' 'o' 'm' 00 at
    /// offset 12 the result is 17.
    /// </summary>
    private static int SkipName(ReadOnlySpan<byte> packet, int offset)
    {
        while (offset < packet.Length)
        {
            var length = packet[offset];
            if (length == 0)
            {
                return offset + 1;
            }
            if ((length & 0xC0) == 0xC0)
            {
                return offset + 2;
            }
            offset += length + 1;
        }
        return -1;
    }

    public static async Task<IReadOnlyList<IPAddress>> QueryAsync(
        IPAddress server,
        string name,
        IPAddress? local,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (local is not null)
            {
                // Port 0 lets the system choose a port while the query leaves from the given
                // address.
                socket.Bind(new IPEndPoint(local, 0));
            }
        }
        catch (SocketException)
        {
            return [];
        }

        // The upper bound is exclusive, so ids fall in 1 to 65534.
        var id = (ushort)RandomNumberGenerator.GetInt32(1, ushort.MaxValue);
        var packet = BuildQuery(name, id);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await socket.SendToAsync(packet, SocketFlags.None, new IPEndPoint(server, 53), limit.Token)
                .ConfigureAwait(false);
            var buffer = new byte[1500];
            // Only one datagram is read, so a reply with another id ends the query empty.
            var received = await socket.ReceiveAsync(buffer, SocketFlags.None, limit.Token).ConfigureAwait(false);
            return ParseARecords(buffer.AsSpan(0, received), id);
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException)
        {
            return [];
        }
    }
}
