/*
 * Runs four offline demonstrations in turn: a network doctor whose probes hit a local HTTP server,
 * a VPN leak audit against local STUN and DNS responders, a loopback throughput test with the
 * right and a wrong secret, and a Wi-Fi channel ranking and roaming count from made-up data. Each
 * section prints its results, and the using declarations dispose every server when the method
 * ends.
 */
using System.Net;
using System.Net.Sockets;
using CalvoVan.Diagnostics.Dns;
using CalvoVan.Diagnostics.Doctor;
using CalvoVan.Diagnostics.Ping;
using CalvoVan.Diagnostics.Throughput;
using CalvoVan.Diagnostics.Vpn;
using CalvoVan.Diagnostics.Wifi;
using CalvoVan.Network.Adapters;
using CalvoVan.Network.Internet;
using CalvoVan.Stubs.Probes;

namespace CalvoVan.Examples;

/// <summary>Network doctor, VPN leak audit, loopback throughput and Wi-Fi analysis; nothing leaves this machine.</summary>
public static class DiagnosticsExample
{
    /// <summary>Arguments: optionally a file of Get-NetRoute JSON for the VPN audit (a full tunnel by default).</summary>
    public static async Task RunAsync(string[] args)
    {
        // This machine's adapters; the gateway ping, DNS, internet, public-address and HTTPS probes go to loopback.
        using var web = ProbeServers.Http(out var site);
        // site is the base address of the loopback HTTP server; both public-address URLs point at
        // the same ip path.
        var internet = new InternetStateService(new InternetStateOptions
        {
            ProbeUrl = new(site + "generate_204"), PublicIpv4Url = new(site + "ip"), PublicIpv6Url = new(site + "ip")
        });
        var doctor = new NetworkDoctor(new NetworkAdapterService(), new PingService(), new DnsLookupService(), internet,
            new NetworkDoctorProbes("127.0.0.1", "localhost", site + "generate_204"));
        var run = (await doctor.RunAsync()).Value;
        foreach (var step in run.Steps)
            Console.WriteLine($"doctor {step.Order} {step.Name}: {step.Status} - {step.Details}");
        Console.WriteLine($"doctor: {run.Severity} - {run.Summary}");

        // A physical adapter at 127.0.0.1 beside a tunnel that leaves at 127.0.0.2; loopback STUN and DNS answer
        // with the address each request came from, so the physical path shows up as a leak.
        using var stun = ProbeServers.Stun(new IPEndPoint(IPAddress.Loopback, 0));
        using var resolver = ProbeServers.WhoAmIDns(new IPEndPoint(IPAddress.Parse("127.0.0.153"), 53));
        // Port 0 let the system pick a free port, so the real one is read back from the socket.
        var stunServer = (IPEndPoint)stun.Client.LocalEndPoint!;
        var timeout = TimeSpan.FromSeconds(3);
        var routes = RouteReader.Parse(args.Length > 0 ? await File.ReadAllTextAsync(args[0]) : """
            [{"DestinationPrefix":"0.0.0.0/0","InterfaceAlias":"Ethernet","NextHop":"192.0.2.1","RouteMetric":0,"InterfaceMetric":25},
             {"DestinationPrefix":"0.0.0.0/1","InterfaceAlias":"wg0","NextHop":"0.0.0.0","RouteMetric":0,"InterfaceMetric":5},
             {"DestinationPrefix":"128.0.0.0/1","InterfaceAlias":"wg0","NextHop":"0.0.0.0","RouteMetric":0,"InterfaceMetric":5}]
            """);
        var report = await new VpnChecker(
            [
                new("Ethernet", false, true, false, [IPAddress.Loopback], [], [IPAddress.Parse("127.0.0.153")], true),
                new("wg0", true, true, false, [IPAddress.Parse("10.8.0.2")], [], [], false)
            ],
            routes,
            async (local, ct) => (await StunClient.QueryAsync(stunServer, local, timeout, ct))?.Address,
            async (server, local, ct) => (await MiniDns.QueryAsync(server, "whoami.test", local, timeout, ct)).FirstOrDefault(),
            async (family, ct) => family == AddressFamily.InterNetwork
                ? (await StunClient.QueryAsync(stunServer, IPAddress.Parse("127.0.0.2"), timeout, ct))?.Address
                : null).RunAsync();
        foreach (var finding in report.Findings)
            Console.WriteLine($"vpn {finding.Test}: {finding.Status} - {finding.Title} {finding.Details}");
        Console.WriteLine($"vpn: leak {report.HasLeak}, exit {report.ExitAddress}");

        // Both directions over loopback, then a wrong secret, which the server refuses.
        using var server = new ThroughputServer(IPAddress.Loopback, 0, "example-secret");
        server.Start();
        // The server was created with port 0, so the listening port is read from server.Port after
        // Start.
        var peer = new PeerSpec { Name = "loopback", Host = "127.0.0.1", ThroughputPort = server.Port, Secret = "example-secret", MinMbps = 100 };
        var up = await ThroughputClient.RunAsync(peer.Host, peer.ThroughputPort, peer.Secret, ThroughputDirection.Upload, 1);
        var down = await ThroughputClient.RunAsync(peer.Host, peer.ThroughputPort, peer.Secret, ThroughputDirection.Download, 1);
        Console.WriteLine($"throughput: up {up.Result?.Mbps:F0} Mbit/s ({up.Message}), down {down.Result?.Mbps:F0} Mbit/s ({down.Message})");
        // Reuses the running server with a secret that does not match; only the returned message
        // is printed.
        var wrong = await ThroughputClient.RunAsync(peer.Host, peer.ThroughputPort, "not-the-secret", ThroughputDirection.Upload, 1);
        Console.WriteLine($"throughput with a wrong secret: {wrong.Message}");
        // An empty violation list prints qualifies; otherwise the violations are joined with
        // commas.
        var verdict = PairVerdict.Violations(peer, new PairMeasurement(peer.Name, 0.1, 0, up.Result, down.Result, null));
        Console.WriteLine($"pair verdict: {(verdict.Count == 0 ? "qualifies" : string.Join(", ", verdict))}");

        // A scan of the example's own, the connected access point on crowded channel 1, and a walk with one roam.
        AccessPoint Ap(string bssid, int mhz, int rssi) => new("Office", bssid, rssi, 70, mhz * 1000, bssid == "a1", true, "WPA2-Personal", "AES (CCMP)");
        // 2412, 2417, 2437 and 5180 MHz are channels 1, 2, 6 and 36, so a1, b2 and c3 crowd the
        // low 2.4 GHz channels while e5 sits in 5 GHz. Ap multiplies by 1000 to pass kilohertz.
        List<AccessPoint> scan = [Ap("a1", 2412, -45), Ap("b2", 2412, -50), Ap("c3", 2417, -60), Ap("d4", 2437, -85), Ap("e5", 5180, -55)];
        foreach (var score in WifiAnalysis.RankChannels(scan, WifiBand.Ghz24))
            Console.WriteLine($"wifi channel {score.Channel}: load {score.Load}, {score.AccessPoints} access points");
        // scan[0] is a1, the connected access point; a null recommendation prints stay.
        Console.WriteLine($"wifi recommendation: {WifiAnalysis.Recommend(scan, scan[0])?.Channel.ToString() ?? "stay"}");
        var tracker = new RoamingTracker();
        // The signal drops on a1 and then the BSSID changes to b2, which is the one roam.
        foreach (var (bssid, signal) in new[] { ("a1", 80), ("a1", 25), ("b2", 65) })
            tracker.Add(DateTimeOffset.Now, new ConnectionInfo("Office", bssid, signal, 300_000, 300_000, "802.11ax (Wi-Fi 6)"));
        Console.WriteLine($"wifi: {tracker.Roams.Count} roam(s), {tracker.DeadZoneEntries} dead zone(s); this machine's WLAN: {(WlanClient.Read() is null ? "not readable here" : "read")}");
    }
}
