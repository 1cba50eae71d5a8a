/*
 * Finds the public address and port that a local UDP socket is mapped to, using a STUN Binding
 * request. QueryAsync fills a random 12-byte transaction id and sends the 20-byte request from
 * BuildRequest. ParseResponse accepts only a Binding success response that carries the magic
 * cookie and that same id. The shared MagicCookie both marks the request and unmasks the
 * XOR-encoded address. Failures and timeouts return null.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace CalvoVan.Diagnostics.Vpn;

public static class StunClient
{
    /// <summary>
    /// STUN magic cookie. XOR-MAPPED-ADDRESS values are masked with it.
    /// </summary>
    private const uint MagicCookie = 0x2112_A442;

    public static byte[] BuildRequest(byte[] transactionId)
    {
        if (transactionId.Length != 12)
        {
            throw new ArgumentException("A transaction id has 12 bytes.", nameof(transactionId));
        }

        // Type 0x0001 is a Binding request. The length field stays zero because no attributes
        // follow.
        var packet = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(packet, 0x0001);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), MagicCookie);
        transactionId.CopyTo(packet, 8);
        return packet;
    }

    public static IPEndPoint? ParseResponse(ReadOnlySpan<byte> packet, byte[] transactionId)
    {
        if (packet.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(packet) != 0x0101)
        {
            return null;
        }
        if (BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) != MagicCookie || !packet.Slice(8, 12).SequenceEqual(transactionId))
        {
            return null;
        }

        // Attributes are read only within the declared message length, limited to the bytes
        // actually received.
        var length = Math.Min(packet.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(packet[2..]));
        var offset = 20;
        while (offset + 4 <= length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var size = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            var valueOffset = offset + 4;
            if (valueOffset + size > packet.Length)
            {
                return null;
            }
            // 0x0020 is XOR-MAPPED-ADDRESS and 0x0001 is MAPPED-ADDRESS, and whichever comes first
            // is used. Each value starts with a reserved byte, then the family, the port and the
            // address.
            if ((type is 0x0020 or 0x0001) && size >= 8)
            {
                var xored = type == 0x0020;
                var family = packet[valueOffset + 1];
                var port = BinaryPrimitives.ReadUInt16BigEndian(packet[(valueOffset + 2)..]);
                if (xored)
                {
                    // The port is masked with the cookie's top 16 bits. A wire value of 0xA1D3
                    // gives 0xA1D3 ^ 0x2112 = 0x80C1, which is port 32961.
                    port ^= (ushort)(MagicCookie >> 16);
                }
                if (family == 0x01)
                {
                    var address = packet.Slice(valueOffset + 4, 4).ToArray();
                    if (xored)
                    {
                        Span<byte> key = stackalloc byte[4];
                        BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
                        for (var i = 0; i < 4; i++) address[i] ^= key[i];
                    }
                    return new IPEndPoint(new IPAddress(address), port);
                }
                // An IPv6 value needs 20 bytes. Its address is XORed with the cookie followed by
                // the transaction id, 16 bytes in all.
                if (family == 0x02 && size >= 20)
                {
                    var address = packet.Slice(valueOffset + 4, 16).ToArray();
                    if (xored)
                    {
                        Span<byte> key = stackalloc byte[16];
                        BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
                        packet.Slice(8, 12).CopyTo(key[4..]);
                        for (var i = 0; i < 16; i++) address[i] ^= key[i];
                    }
                    return new IPEndPoint(new IPAddress(address), port);
                }
            }
            // Values are padded to a multiple of four, so sizes 5 and 8 both move the offset 12
            // bytes past the attribute start.
            offset = valueOffset + ((size + 3) & ~3);
        }
        return null;
    }

    public static async Task<IPEndPoint?> QueryAsync(
        IPEndPoint server,
        IPAddress? local,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (local is not null)
            {
                // Binding to port 0 on the given address makes the request leave from that
                // address. A bind failure gives null.
                socket.Bind(new IPEndPoint(local, 0));
            }
        }
        catch (SocketException)
        {
            return null;
        }

        var transaction = new byte[12];
        RandomNumberGenerator.Fill(transaction);
        var request = BuildRequest(transaction);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            // The same request is sent up to twice, and each attempt waits at most half the
            // timeout within the overall deadline. A per-attempt timeout is caught only while that
            // deadline has not passed, so the loop resends.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await socket.SendToAsync(request, SocketFlags.None, server, limit.Token).ConfigureAwait(false);
                var buffer = new byte[1500];
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(limit.Token);
                wait.CancelAfter(timeout / 2);
                try
                {
                    var received = await socket.ReceiveAsync(buffer, SocketFlags.None, wait.Token).ConfigureAwait(false);
                    // A reply that does not parse ends this attempt at once and leads to the
                    // resend rather than further waiting.
                    var address = ParseResponse(buffer.AsSpan(0, received), transaction);
                    if (address is not null)
                    {
                        return address;
                    }
                }
                catch (OperationCanceledException) when (!limit.IsCancellationRequested)
                {
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException)
        {
        }
        return null;
    }
}
