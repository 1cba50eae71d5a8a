/*
 * Builds a bandwidth-sharing registry from the command-line applications, prints each one's share
 * of the link, then releases the first and prints the rest again. It then turns this machine's
 * network interfaces into adapter states, compiles a one-rule routing policy for the first
 * application, and asks a policy routing resolver where each application's connection to the IPv4
 * and IPv6 loopback addresses would go.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Policy;
using CalvoVan.Proxy;

namespace CalvoVan.Examples;

/// <summary>Per-application shaping of a shared link and policy routing, on the user's own input.</summary>
public static class ProxyExample
{
    /// <summary>
    /// Arguments: the link speed in Mbit/s, then applications as path[:Low|Standard|High[:cap in Mbit/s]],
    /// and optionally --via ADAPTER (default lo): the first application is routed through that adapter.
    /// </summary>
    public static async Task RunAsync(string[] args)
    {
        // Only the first "--via" is taken out; if it is the last argument, via stays "lo" and
        // Math.Min removes just the flag. For example, "50 --via eth0 /usr/bin/curl" leaves ["50",
        // "/usr/bin/curl"] with via = eth0.
        var list = args.ToList();
        var at = list.IndexOf("--via");
        var via = at >= 0 && at + 1 < list.Count ? list[at + 1] : "lo";
        if (at >= 0) list.RemoveRange(at, Math.Min(2, list.Count - at));
        // Mbit/s times 1,000,000, so "50" gives 50,000,000; a missing or unparsable speed gives
        // 100,000,000. The same value is passed for both directions.
        var link = ulong.TryParse(list.ElementAtOrDefault(0), out var mbit) ? mbit * 1_000_000 : 100_000_000;
        // Without application arguments, two default entries are used. Each entry is split on ':',
        // so the path must come first in each entry.
        var apps = (list.Count > 1 ? list.Skip(1) : ["/usr/bin/curl:High", "/usr/bin/apt:Low:2"]).Select(a => a.Split(':')).ToList();

        // Every application shares the link by priority, within its cap.
        var shaping = new ShapingRegistry();
        shaping.SetLinkCapacity(link, link);
        foreach (var app in apps)
        {
            var priority = Enum.TryParse<Priority>(app.ElementAtOrDefault(1), true, out var p) ? p : Priority.Standard;
            // A missing or unparsable cap gives 0. "2" gives 2,000,000, the same unit as the link
            // speed.
            var cap = ulong.TryParse(app.ElementAtOrDefault(2), out var c) ? c * 1_000_000 : 0;
            shaping.SetPolicy(app[0], cap, cap, priority);
            shaping.Acquire(app[0]);
        }
        foreach (var app in apps)
        {
            // Every application is registered before any rate is read, so each rate printed here
            // reflects the full set.
            Console.WriteLine($"shaping {app[0]}: {shaping.EffectiveRate(app[0]).Up / 1e6:0.###} Mbit/s of {link / 1e6:0.###}");
        }
        shaping.Release(apps[0][0]);
        Console.WriteLine($"after {apps[0][0]} closes: {string.Join(", ", apps.Skip(1).Select(a => $"{a[0]} {shaping.EffectiveRate(a[0]).Up / 1e6:0.###} Mbit/s"))}");

        // The first application is routed through --via; this machine's adapters decide.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // Each interface's name is passed for the first two fields, so --via and the index lookup
        // below both match on that name. Types not listed here become Ethernet.
        IReadOnlyList<AdapterState> adapters = interfaces.Select(n => new AdapterState(n.Name, n.Name,
            n.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Loopback => NetworkInterfaceKind.Loopback,
                NetworkInterfaceType.Tunnel => NetworkInterfaceKind.Vpn,
                NetworkInterfaceType.Wireless80211 => NetworkInterfaceKind.Wifi,
                _ => NetworkInterfaceKind.Ethernet,
            },
            n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown,
            n.Supports(NetworkInterfaceComponent.IPv4), n.Supports(NetworkInterfaceComponent.IPv6))).ToList();
        var routed = AppIdentity.FromPath(apps[0][0]);
        var snapshot = PolicySnapshot.Compile(new PolicyBundle
        {
            Apps = [routed],
            Routing = [new RoutingRule { RuleId = Guid.NewGuid(), AppId = routed.AppId, Adapters = [via] }],
        });
        Console.WriteLine($"route decision: {RouteEngine.Decide(snapshot.Routing[0], adapters).Reason}");
        // Each application, plus one path absent from the policy, is paired with two destinations.
        // The three default applications therefore give 8 lines.
        foreach (var app in apps.Select(a => a[0]).Append("/usr/bin/unlisted"))
        {
            foreach (var destination in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                // The context delegate ignores the socket and always reports this application
                // connecting to port 443. The index lookup gives null when no interface has that
                // name or it has no properties for the requested family.
                var resolver = new PolicyRoutingTargetResolver(
                    (_, _) => ValueTask.FromResult<RedirectedConnectionContext?>(new(app, new IPEndPoint(destination, 443))),
                    () => snapshot,
                    _ => ValueTask.FromResult(adapters),
                    (id, family) => interfaces.FirstOrDefault(n => n.Name == id)?.GetIPProperties() is { } ip
                        ? family == AddressFamily.InterNetwork ? ip.GetIPv4Properties()?.Index : ip.GetIPv6Properties()?.Index
                        : null);
                // A fresh socket is made for each pair and disposed at the end of its iteration.
                using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                var target = await resolver.ResolveAsync(socket, CancellationToken.None).ConfigureAwait(false);
                // A null target is printed as system routing.
                Console.WriteLine($"route {app} to {destination}: {(target is null ? "system routing" : $"interface {target.InterfaceIndex}")}");
            }
        }
    }
}
