using System.Net;

namespace CalvoVan.Diagnostics.Vpn;

/// <summary>One canary check: what was exposed (or safely blocked) by one path.</summary>
public sealed record LeakFinding(string Test, FindingStatus Status, string Title, string Details = "");

/// <summary>One route from the OS routing table.</summary>
public sealed record RouteEntry(string Prefix, string InterfaceAlias, string NextHop, int Metric)
{
    public bool IsIpv6 => Prefix.Contains(':');
}

/// <summary>Everything the audit knows about one network adapter, captured once.</summary>
public sealed record AdapterFacts(
    string Name,
    bool IsVpn,
    bool IsUp,
    bool IsVirtual,
    IReadOnlyList<IPAddress> Ipv4,
    IReadOnlyList<IPAddress> Ipv6,
    IReadOnlyList<IPAddress> DnsServers,
    bool HasGateway);
