using System.Net;
using System.Net.Sockets;
using CalvoVan.Diagnostics.Vpn;
using CalvoVan.Stubs.Probes;

namespace CalvoVan.Tests.Diagnostics;

public class VpnAuditTests
{
    private const string Routes = """
        [{"DestinationPrefix":"0.0.0.0/0","InterfaceAlias":"Ethernet","NextHop":"192.0.2.1","RouteMetric":0,"InterfaceMetric":25},
         {"DestinationPrefix":"0.0.0.0/1","InterfaceAlias":"wg0","NextHop":"0.0.0.0","RouteMetric":0,"InterfaceMetric":5},
         {"DestinationPrefix":"128.0.0.0/1","InterfaceAlias":"wg0","NextHop":"0.0.0.0","RouteMetric":0,"InterfaceMetric":5},
         {"DestinationPrefix":"10.8.0.0/24","InterfaceAlias":"wg0","NextHop":"0.0.0.0","RouteMetric":0,"InterfaceMetric":5}]
        """;

    [Fact]
    public async Task J14_VpnAudit_FindsDnsAndWebRtcLeaksOnlyWhenThePhysicalPathExitsElsewhere()
    {
        using var stun = ProbeServers.Stun(new IPEndPoint(IPAddress.Loopback, 0));
        using var dns = ProbeServers.WhoAmIDns(new IPEndPoint(IPAddress.Parse("127.0.0.153"), 53));
        var stunServer = (IPEndPoint)stun.Client.LocalEndPoint!;
        var tunnelExit = IPAddress.Parse("127.0.0.2");
        var timeout = TimeSpan.FromSeconds(10);

        // Builds a checker from two adapters, the parsed routes and three delegates. The first is
        // a STUN lookup from a given local address, the second a whoami DNS lookup through a given
        // server. The third returns the public address per family: IPv4 is asked from the tunnel
        // exit, and IPv6 returns publicV6.
        Task<VpnReport> Audit(IPAddress physicalLocal, IPAddress? publicV6 = null) => new VpnChecker(
            [
                new("Ethernet", false, true, false, [physicalLocal], [], [IPAddress.Parse("127.0.0.153")], true),
                new("wg0", true, true, false, [IPAddress.Parse("10.8.0.2")], [IPAddress.Parse("fe80::2")], [], false)
            ],
            RouteReader.Parse(Routes),
            async (local, ct) => (await StunClient.QueryAsync(stunServer, local, timeout, ct))?.Address,
            async (server, local, ct) => (await MiniDns.QueryAsync(server, "whoami.test", local, timeout, ct)).FirstOrDefault(),
            async (family, ct) => family == AddressFamily.InterNetwork
                ? (await StunClient.QueryAsync(stunServer, tunnelExit, timeout, ct))?.Address
                : publicV6).RunAsync();

        var leaking = await Audit(IPAddress.Loopback);
        Assert.Equal(["wg0"], leaking.VpnAdapters);
        Assert.Equal(tunnelExit, leaking.ExitAddress);
        Assert.True(leaking.HasLeak);
        Assert.Contains(leaking.Findings, f => f is { Test: "Routes", Status: FindingStatus.Pass } && f.Details.Contains("two routes"));
        Assert.Contains(leaking.Findings, f => f is { Test: "DNS", Status: FindingStatus.Fail } && f.Details.Contains("127.0.0.1"));
        Assert.Contains(leaking.Findings, f => f is { Test: "WebRTC", Status: FindingStatus.Fail });

        // When the physical address equals the exit, queries through it reveal nothing different
        // and no leak is reported.
        var sealedTunnel = await Audit(tunnelExit);
        Assert.False(sealedTunnel.HasLeak);
        Assert.Contains(sealedTunnel.Findings, f => f is { Test: "DNS", Status: FindingStatus.Pass });

        // The tunnel's link-local IPv6 address carries no IPv6: a public IPv6 address seen outside it is a leak.
        var v6Outside = await Audit(tunnelExit, IPAddress.Parse("2001:db8::5"));
        Assert.Contains(v6Outside.Findings, f => f is { Test: "IPv6", Status: FindingStatus.Fail } && f.Title.Contains("2001:db8::5"));
    }

    [Fact]
    public void RouteRules_HalvesWinOnlyWhenNotCostlierAndExceptionsSkipNoise()
    {
        // A single object without array brackets is accepted too. The metric is RouteMetric plus
        // InterfaceMetric, 256 + 45 = 301, and a missing NextHop becomes empty.
        var single = RouteReader.Parse("""{"DestinationPrefix":"::/0","InterfaceAlias":"Wi-Fi","RouteMetric":256,"InterfaceMetric":45}""");
        Assert.Equal(new RouteEntry("::/0", "Wi-Fi", "", 301), Assert.Single(single));
        // An entry without DestinationPrefix is dropped.
        Assert.Empty(RouteReader.Parse("""[{"InterfaceAlias":"x"}]"""));

        // With wg0's metric raised to 50, its halves cost more than Ethernet's 0 + 25 = 25, so the
        // default stays on Ethernet. At the parsed 0 + 5 = 5 the halves win and the last field of
        // the result is true.
        var routes = RouteReader.Parse(Routes).Select(r => r.InterfaceAlias == "wg0" ? r with { Metric = 50 } : r).ToList();
        Assert.Equal(new DefaultRouteInfo(true, "Ethernet", false), RouteAnalysis.DefaultRoute(routes, ipv6: false));
        Assert.Equal(new DefaultRouteInfo(true, "wg0", true), RouteAnalysis.DefaultRoute(RouteReader.Parse(Routes), ipv6: false));
        Assert.Equal(new DefaultRouteInfo(true, "Wi-Fi", false), RouteAnalysis.DefaultRoute(single, ipv6: true));
        routes.AddRange([new("224.0.0.0/4", "WG0", "", 1), new("10.8.0.1/32", "wg0", "", 1), new("172.16.0.0/12", "wg0", "", 1)]);
        Assert.Equal(["10.8.0.0/24", "172.16.0.0/12"], RouteAnalysis.SpecificPrefixes(routes, "wg0", ipv6: false));
    }
}
