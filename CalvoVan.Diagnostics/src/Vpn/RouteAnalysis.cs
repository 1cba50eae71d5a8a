namespace CalvoVan.Diagnostics.Vpn;

/// <summary>Whether the VPN adapter is the effective default gateway.</summary>
public sealed record DefaultRouteInfo(bool Exists, string? Interface, bool FullTunnelByHalves);

public static class RouteAnalysis
{
    /// <summary>The effective default route for one IP family, preferring a tunnel installed as two /1 halves.</summary>
    public static DefaultRouteInfo DefaultRoute(IReadOnlyList<RouteEntry> routes, bool ipv6)
    {
        var inFamily = routes.Where(r => r.IsIpv6 == ipv6).ToList();
        var defaults = inFamily
            .Where(r => r.Prefix == (ipv6 ? "::/0" : "0.0.0.0/0"))
            .OrderBy(r => r.Metric)
            .ToList();

        // RAS VPNs often install full-tunnel defaults as 0.0.0.0/1 + 128.0.0.0/1, which override 0.0.0.0/0.
        var halves = ipv6 ? new[] { "::/1", "8000::/1" } : new[] { "0.0.0.0/1", "128.0.0.0/1" };
        var tunnelGroup = inFamily
            .GroupBy(r => r.InterfaceAlias)
            .FirstOrDefault(g => halves.All(h => g.Any(r => r.Prefix == h)));

        if (tunnelGroup is not null && (defaults.Count == 0 || tunnelGroup.Min(r => r.Metric) <= defaults[0].Metric))
            return new DefaultRouteInfo(true, tunnelGroup.Key, true);

        return defaults.Count > 0
            ? new DefaultRouteInfo(true, defaults[0].InterfaceAlias, false)
            : new DefaultRouteInfo(false, null, false);
    }

    /// <summary>
    /// Candidate exception prefixes routed through one adapter in one IP family, at most twelve.
    /// Excludes default routes and their halves, host routes and link-local/multicast noise.
    /// </summary>
    public static IReadOnlyList<string> SpecificPrefixes(IReadOnlyList<RouteEntry> routes, string adapter, bool ipv6)
    {
        return routes
            .Where(r => r.IsIpv6 == ipv6 && string.Equals(r.InterfaceAlias, adapter, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Prefix)
            .Where(p => !p.EndsWith("/0") && !p.EndsWith("/1") && !p.EndsWith("/32") && !p.EndsWith("/128")
                        && !p.StartsWith("224.") && !p.StartsWith("ff") && !p.StartsWith("fe80"))
            .Distinct()
            .Take(12)
            .ToList();
    }
}
