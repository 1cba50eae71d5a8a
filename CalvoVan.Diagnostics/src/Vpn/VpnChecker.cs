/*
 * Runs VPN leak checks over given adapters and routes and gathers the results into a VpnReport.
 * RunAsync first needs a VPN adapter that is up. It then uses the default routes to decide whether
 * IPv4 and IPv6 are fully tunnelled, which controls which later checks run. The public IPv4
 * address from the publicAddress probe is the reference for the DNS and STUN answers from physical
 * adapters: a match means the traffic used the VPN, and anything else is a leak. The network is
 * reached only through the three injected delegates.
 */
using System.Net;
using System.Net.Sockets;

namespace CalvoVan.Diagnostics.Vpn;

/// <summary>The outcome of the VPN leak checks.</summary>
public sealed record VpnReport(
    IReadOnlyList<string> VpnAdapters,
    IPAddress? ExitAddress,
    IReadOnlyList<LeakFinding> Findings)
{
    /// <summary>
    /// True when at least one finding failed. Warnings and skipped checks do not count.
    /// </summary>
    public bool HasLeak => Findings.Any(f => f.Status == FindingStatus.Fail);
}

/// <summary>
/// Decides whether anything is leaking while a VPN is connected.
/// The probing is injected so the logic can be tested without a network.
/// </summary>
public sealed class VpnChecker
{
    private readonly IReadOnlyList<AdapterFacts> adapters;
    private readonly IReadOnlyList<RouteEntry> routes;
    /// <summary>
    /// Given a local address to send from, or null, returns the public address a STUN server saw,
    /// or null.
    /// </summary>
    private readonly Func<IPAddress?, CancellationToken, Task<IPAddress?>> stunPublicAddress;
    /// <summary>
    /// Called with a DNS server and a local address to send from. A non-null result is compared
    /// with the public IPv4 address.
    /// </summary>
    private readonly Func<IPAddress, IPAddress?, CancellationToken, Task<IPAddress?>> dnsResolverAddress;
    /// <summary>
    /// Returns the public address for the given family, or null when it is unknown.
    /// </summary>
    private readonly Func<AddressFamily, CancellationToken, Task<IPAddress?>> publicAddress;

    public VpnChecker(
        IReadOnlyList<AdapterFacts> adapters,
        IReadOnlyList<RouteEntry> routes,
        Func<IPAddress?, CancellationToken, Task<IPAddress?>> stunPublicAddress,
        Func<IPAddress, IPAddress?, CancellationToken, Task<IPAddress?>> dnsResolverAddress,
        Func<AddressFamily, CancellationToken, Task<IPAddress?>> publicAddress)
    {
        this.adapters = adapters;
        this.routes = routes;
        this.stunPublicAddress = stunPublicAddress;
        this.dnsResolverAddress = dnsResolverAddress;
        this.publicAddress = publicAddress;
    }

    public async Task<VpnReport> RunAsync(CancellationToken cancellationToken = default)
    {
        var findings = new List<LeakFinding>();
        var vpn = adapters.Where(a => a.IsVpn && a.IsUp).ToList();

        if (vpn.Count == 0)
        {
            findings.Add(new LeakFinding("VPN", FindingStatus.Info,
                "No active VPN adapter was found.",
                "Connect your VPN and run the checks again."));
            // With no VPN adapter, no route, DNS or STUN check runs and the report has no exit
            // address.
            return new VpnReport([], null, findings);
        }

        findings.Add(new LeakFinding("VPN", FindingStatus.Pass,
            "VPN adapter active: " + string.Join(", ", vpn.Select(v => v.Name)) + "."));

        // Route interface names are matched to adapter names without regard to case.
        var vpnNames = vpn.Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var defaultV4 = RouteAnalysis.DefaultRoute(routes, ipv6: false);
        var defaultV6 = RouteAnalysis.DefaultRoute(routes, ipv6: true);
        // A family is fully tunnelled only when its default route exists and leaves through a VPN
        // adapter. A missing default route counts as not tunnelled.
        var v4Full = defaultV4.Exists && defaultV4.Interface is not null && vpnNames.Contains(defaultV4.Interface);
        var v6Full = defaultV6.Exists && defaultV6.Interface is not null && vpnNames.Contains(defaultV6.Interface);

        // Does IPv4 traffic go through the VPN at all?
        if (v4Full)
        {
            findings.Add(new LeakFinding("Routes", FindingStatus.Pass,
                $"All IPv4 traffic goes through the VPN ({defaultV4.Interface}).",
                defaultV4.FullTunnelByHalves ? "The VPN covers the whole address space with two routes." : string.Empty));
        }
        else
        {
            // Collects the networks routed through each VPN adapter, without duplicates, to show
            // what the split tunnel covers.
            var specific = vpn.SelectMany(v => RouteAnalysis.SpecificPrefixes(routes, v.Name, ipv6: false)).Distinct().ToList();
            findings.Add(new LeakFinding("Routes", FindingStatus.Warning,
                "Only part of your IPv4 traffic goes through the VPN (split tunnel).",
                $"The default route leaves through {defaultV4.Interface ?? "nothing"}. " +
                $"Networks through the VPN: {(specific.Count == 0 ? "none found" : string.Join(", ", specific))}."));
        }

        // IPv6 over a physical adapter while the VPN does not carry IPv6.
        var publicV6Adapters = adapters
            .Where(a => !a.IsVpn && a.IsUp && !a.IsVirtual && a.Ipv6.Any(IsGlobalV6))
            .ToList();
        // A physical adapter with a global IPv6 address fails only when an IPv6 default route
        // exists outside the VPN. Without such a route the check passes.
        if (v6Full)
        {
            findings.Add(new LeakFinding("IPv6", FindingStatus.Pass, "IPv6 traffic goes through the VPN."));
        }
        else if (publicV6Adapters.Count > 0 && defaultV6.Exists)
        {
            findings.Add(new LeakFinding("IPv6", FindingStatus.Fail,
                "IPv6 traffic can bypass the VPN.",
                string.Join(", ", publicV6Adapters.Select(a => a.Name)) +
                " has a public IPv6 address and the IPv6 default route does not use the VPN. " +
                "Sites that support IPv6 will see your real address. Turn IPv6 off on that adapter or " +
                "use a VPN that supports IPv6."));
        }
        else
        {
            findings.Add(new LeakFinding("IPv6", FindingStatus.Pass, "No public IPv6 address is exposed outside the VPN."));
        }

        // Public addresses, seen from our side.
        var exit = await publicAddress(AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
        findings.Add(exit is null
            ? new LeakFinding("Public address", FindingStatus.Info, "The public IPv4 address could not be determined.")
            : new LeakFinding("Public address", FindingStatus.Info, $"Your public IPv4 address is {exit}."));

        // The IPv6 probe runs only when IPv6 is not tunnelled. It fails when no VPN adapter has a
        // non-link-local IPv6 address, which can add a second IPv6 failure beside the route-based
        // one.
        if (!v6Full)
        {
            var exit6 = await publicAddress(AddressFamily.InterNetworkV6, cancellationToken).ConfigureAwait(false);
            if (exit6 is not null)
            {
                var vpnHasV6 = vpn.Any(v => v.Ipv6.Any(a => !a.IsIPv6LinkLocal));
                if (!vpnHasV6)
                {
                    findings.Add(new LeakFinding("IPv6", FindingStatus.Fail,
                        $"Your public IPv6 address {exit6} is visible outside the VPN.",
                        "This is your real address, not the VPN's."));
                }
            }
        }

        // DNS: only adapters whose DNS servers would be asked without the VPN matter.
        var dnsAdapters = adapters
            .Where(a => !a.IsVpn && a.IsUp && !a.IsVirtual && a.HasGateway && a.DnsServers.Count > 0)
            .ToList();
        // Servers are tested only when IPv4 is fully tunnelled. With no qualifying adapter the
        // check passes, and an adapter that lists only IPv6 servers adds no DNS finding.
        if (v4Full && dnsAdapters.Count > 0)
        {
            foreach (var adapter in dnsAdapters)
            {
                foreach (var server in adapter.DnsServers.Where(s => s.AddressFamily == AddressFamily.InterNetwork)
                             .Take(2))
                {
                    // The query is sent from the adapter's first IPv4 address, or from one the
                    // system chooses when it has none.
                    var local = adapter.Ipv4.FirstOrDefault();
                    var seen = await dnsResolverAddress(server, local, cancellationToken).ConfigureAwait(false);
                    if (seen is null)
                    {
                        findings.Add(new LeakFinding("DNS", FindingStatus.Warning,
                            $"{adapter.Name} still lists the DNS server {server}.",
                            "Windows may ask it in parallel with the VPN's own DNS (smart multi-homed name resolution). " +
                            "It did not answer the direct test."));
                        continue;
                    }
                    // Matching the exit address means the query went through the tunnel. When the
                    // exit address is unknown, every answer counts as a failure.
                    if (exit is not null && seen.Equals(exit))
                    {
                        findings.Add(new LeakFinding("DNS", FindingStatus.Pass,
                            $"DNS server {server} is reached through the VPN."));
                    }
                    else
                    {
                        findings.Add(new LeakFinding("DNS", FindingStatus.Fail,
                            $"DNS queries to {server} leave outside the VPN.",
                            $"The DNS test came from {seen}, which is not your VPN address. " +
                            "Your provider can see which sites you look up."));
                    }
                }
            }
        }
        else if (!v4Full)
        {
            findings.Add(new LeakFinding("DNS", FindingStatus.Skipped,
                "DNS leak test skipped: the VPN does not carry all traffic."));
        }
        else
        {
            findings.Add(new LeakFinding("DNS", FindingStatus.Pass, "No DNS servers are configured outside the VPN."));
        }

        // WebRTC: a STUN request sent straight out of a physical adapter.
        var exposed = false;
        // Each physical adapter that is up is probed from its first IPv4 and its first global IPv6
        // address, so it gets at most two STUN requests.
        foreach (var adapter in adapters.Where(a => !a.IsVpn && a.IsUp && !a.IsVirtual))
        {
            foreach (var local in adapter.Ipv4.Take(1).Concat(adapter.Ipv6.Where(IsGlobalV6).Take(1)))
            {
                var seen = await stunPublicAddress(local, cancellationToken).ConfigureAwait(false);
                if (seen is null)
                {
                    continue;
                }
                // Any answer that differs from the public address found earlier is a leak, as is
                // any answer when that address is unknown.
                if (exit is null || !seen.Equals(exit))
                {
                    exposed = true;
                    findings.Add(new LeakFinding("WebRTC", FindingStatus.Fail,
                        $"A browser could reveal {seen} through {adapter.Name}.",
                        "A STUN request from this adapter reached the Internet outside the VPN, which is how WebRTC " +
                        "finds your real address. Disable WebRTC leaks in the browser or block this path with a rule."));
                }
            }
        }
        // The pass is added only when no probe reported a leak, so WebRTC gets either failures or
        // a single pass.
        if (!exposed)
        {
            findings.Add(new LeakFinding("WebRTC", FindingStatus.Pass, "No real address was exposed by a STUN request."));
        }

        // An IPv6 public address found above appears only in the findings, not in ExitAddress.
        return new VpnReport(vpn.Select(v => v.Name).ToList(), exit, findings);
    }

    /// <summary>
    /// Rejects IPv4 addresses and IPv6 link-local, site-local, unique-local and loopback addresses.
    /// </summary>
    private static bool IsGlobalV6(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 &&
        !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6UniqueLocal &&
        !IPAddress.IsLoopback(address);
}
