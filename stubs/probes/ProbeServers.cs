/*
 * Stands in for the internet services the diagnostics probe: a connectivity-check and "what is my
 * address" web service, a STUN server and a DNS resolver that answers with the asker's address. Each
 * listens where it is told (loopback) and answers from the request it gets.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalvoVan.Stubs.Probes;

/// <summary>Loopback stand-ins for the public probe services.</summary>
public static class ProbeServers
{
    /// <summary>HTTP on 127.0.0.1: /generate_204 answers 204, /ip the caller's address, anything else 404.</summary>
    public static TcpListener Http(out string url)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                var reader = new StreamReader(client.GetStream());
                var path = (await reader.ReadLineAsync().ConfigureAwait(false))?.Split(' ').ElementAtOrDefault(1);
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync().ConfigureAwait(false))) { }
                var (status, body) = path switch
                {
                    "/generate_204" => (204, ""),
                    "/ip" => (200, ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString()),
                    _ => (404, "")
                };
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}")).ConfigureAwait(false);
            }
        });
        return listener;
    }

    /// <summary>STUN server: answers each binding request with the sender's address.</summary>
    public static UdpClient Stun(IPEndPoint bind) => Answer(bind, StunReply);

    /// <summary>DNS resolver: answers each query with one A record, the IPv4 address the query came from.</summary>
    public static UdpClient WhoAmIDns(IPEndPoint bind) => Answer(bind, WhoAmIReply);

    /// <summary>STUN binding success carrying the sender's IPv4 XOR-MAPPED-ADDRESS.</summary>
    public static byte[] StunReply(byte[] request, IPEndPoint sender)
    {
        byte[] reply = [0x01, 0x01, 0, 12, .. request.AsSpan(4, 16), 0, 0x20, 0, 8, 0, 1, 0, 0, 0, 0, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(26), (ushort)(sender.Port ^ 0x2112));
        var address = sender.Address.GetAddressBytes();
        for (var i = 0; i < 4; i++)
            reply[28 + i] = (byte)(address[i] ^ request[4 + i]);
        return reply;
    }

    /// <summary>The query turned into a response with one A record: the sender's IPv4 address.</summary>
    public static byte[] WhoAmIReply(byte[] query, IPEndPoint sender)
    {
        byte[] reply = [.. query, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. sender.Address.GetAddressBytes()];
        reply[2] = 0x81; reply[3] = 0x80; reply[7] = 1;
        return reply;
    }

    private static UdpClient Answer(IPEndPoint bind, Func<byte[], IPEndPoint, byte[]> reply)
    {
        var udp = new UdpClient(bind);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await udp.ReceiveAsync().ConfigureAwait(false);
                await udp.SendAsync(reply(request.Buffer, request.RemoteEndPoint), request.RemoteEndPoint).ConfigureAwait(false);
            }
        });
        return udp;
    }
}
