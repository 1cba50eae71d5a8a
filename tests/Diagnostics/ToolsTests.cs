/*
 * Checks the diagnostic tools against loopback and against hand-built packets. The first test
 * drives MTU, Wake-on-LAN, MTR, ping, DNS, HTTP and TLS probes at local listeners it starts
 * itself. The second covers refusals and error codes, plus round trips of the STUN and DNS packet
 * builders and parsers. It includes replies that must be ignored because their transaction or
 * query id does not match.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalvoVan.Diagnostics.Dns;
using CalvoVan.Diagnostics.Http;
using CalvoVan.Diagnostics.Mtr;
using CalvoVan.Diagnostics.Mtu;
using CalvoVan.Diagnostics.Ping;
using CalvoVan.Diagnostics.Tls;
using CalvoVan.Diagnostics.Tools;
using CalvoVan.Diagnostics.Traceroute;
using CalvoVan.Diagnostics.Vpn;
using CalvoVan.Stubs.Probes;

namespace CalvoVan.Tests.Diagnostics;

public class ToolsTests
{
    [Fact]
    public async Task J17_MtuWakeOnLanMtrPingDnsHttpAndTls_WorkAgainstLoopback()
    {
        // Loopback is expected to report an estimated MTU of 1500.
        Assert.Equal(1500, (await new MtuDiagnosticService().CheckAsync("127.0.0.1")).Value.EstimatedMtu);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A send to one endpoint returns a count of one, and the local UDP socket receives the
        // packet so its bytes can be compared.
        Assert.Equal(1, await WakeOnLan.SendAsync("00-11-22-33-44-55", [(IPEndPoint)udp.Client.LocalEndPoint!]));
        var magic = (await udp.ReceiveAsync()).Buffer;
        Assert.Equal(WakeOnLan.BuildMagicPacket([0, 0x11, 0x22, 0x33, 0x44, 0x55]), magic);
        // A magic packet is six 0xFF bytes followed by the MAC sixteen times, 6 + 16 × 6 = 102
        // bytes. So byte 5 is still 0xFF and the last byte is the MAC's final 0x55.
        Assert.Equal((102, 0xFF, 0x55), (magic.Length, magic[5], magic[^1]));

        // Two probes to loopback give a single hop that received both, with no loss.
        var hop = Assert.Single((await new MtrService().RunAsync(new MtrOptions("127.0.0.1", 2, 5, 3000))).Value.Hops);
        Assert.Equal(("127.0.0.1", 2, 0d), (hop.Address, hop.Received, hop.LossPercent));
        Assert.Equal(2, (await new PingService().RunAsync(new PingOptionsRequest("127.0.0.1", 2, 3000))).Value.Received);
        Assert.Contains((await new DnsLookupService().RunAsync("localhost")).Value.Entries, e => IPAddress.IsLoopback(IPAddress.Parse(e.Value)));

        using var http = ProbeServers.Http(out var url);
        var page = (await new HttpDiagnosticService().GetAsync(new Uri(url + "ip"))).Value;
        // The probe server's ip path answers 200 with a 9-byte body.
        Assert.Equal((200, 9L), (page.StatusCode, page.ResponseBytes));

        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=calvovan.test", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The TLS handshake must be served at the same time as the check, so it runs on a
        // background task. That task is awaited afterwards so a server-side exception still fails
        // the test.
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(certificate);
        });
        var tls = (await new TlsDiagnosticService().CheckAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port)).Value;
        Assert.Equal("CN=calvovan.test", tls.CertificateSubject);
        await serve;
    }

    [Fact]
    public async Task Refusals_BadMacUnpingableTargetAndForeignReplies()
    {
        // Colon-separated and bare 12-digit forms parse. Five octets, a non-hex digit or blank
        // input do not.
        Assert.True(WakeOnLan.TryParseMac("00:11:22:33:44:55", out _) && WakeOnLan.TryParseMac("001122334455", out _));
        Assert.False(WakeOnLan.TryParseMac("00:11:22:33:44", out _) || WakeOnLan.TryParseMac("00:11:22:33:44:5G", out _) || WakeOnLan.TryParseMac(" ", out _));
        // A MAC must be six bytes, so three bytes are refused.
        Assert.Throws<ArgumentException>(() => WakeOnLan.BuildMagicPacket([1, 2, 3]));
        await Assert.ThrowsAsync<ArgumentException>(() => WakeOnLan.SendAsync("nope", []));
        Assert.Equal(IPAddress.Parse("192.0.2.255"), WakeOnLan.BroadcastOf(IPAddress.Parse("192.0.2.20"), IPAddress.Parse("255.255.255.0")));

        Assert.Equal("PING_HOST_UNRESOLVED", (await new PingService().RunAsync(new PingOptionsRequest("0.0.0.0"))).Error.Code);
        Assert.Equal("TRACEROUTE_CANCELLED", (await new TracerouteService().RunAsync(new TracerouteOptionsRequest("127.0.0.1"), new CancellationToken(true))).Error.Code);
        Assert.Equal("MTU_NO_REPLY", (await new MtuDiagnosticService().CheckAsync("127.0.0.1", 65501, 65535)).Error.Code); // no probe this large is answered

        var transaction = new byte[12];
        // The reply echoes the request's transaction id. Changing only its last byte must make the
        // parser return null.
        var request = StunClient.BuildRequest(transaction);
        var reply = ProbeServers.StunReply(request, new IPEndPoint(IPAddress.Loopback, 5000));
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5000), StunClient.ParseResponse(reply, transaction));
        Assert.Null(StunClient.ParseResponse(reply, [.. transaction[..11], 1]));

        // The query id 7 must match when parsing, so reading the same answer with id 8 yields no
        // records.
        var query = MiniDns.BuildQuery("whoami.test", 7);
        var answer = ProbeServers.WhoAmIReply(query, new IPEndPoint(IPAddress.Loopback, 5000));
        Assert.Equal([IPAddress.Loopback], MiniDns.ParseARecords(answer, 7));
        Assert.Empty(MiniDns.ParseARecords(answer, 8));
        // A 64-character label is refused; DNS limits a label to 63 octets.
        Assert.Throws<ArgumentException>(() => MiniDns.BuildQuery(new string('a', 64) + ".test", 1));
    }
}
