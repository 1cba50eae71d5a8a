using CalvoVan.Core.Enums;

namespace CalvoVan.Policy;

/// <summary>How an application's connections are routed.</summary>
public enum RouteActionKind
{
    /// <summary>Left to the system's routing table.</summary>
    Default,
    /// <summary>Bound to a chosen adapter.</summary>
    Direct,
    /// <summary>Bound to a VPN adapter.</summary>
    Tunnel,
    /// <summary>Not allowed out at all.</summary>
    Block,
}

/// <summary>The current state of one network adapter.</summary>
public sealed record AdapterState(string AdapterId, string Name, NetworkInterfaceKind Kind, bool IsUp, bool HasIpv4, bool HasIpv6);

/// <summary>What a routing rule comes to with the adapters as they are now.</summary>
public sealed record RouteDecision(RouteActionKind Action, AdapterState? Adapter, bool Ipv4Bound, bool Ipv6Blocked, string Reason);

/// <summary>Decides routing rules against the current adapters.</summary>
public static class RouteEngine
{
    /// <summary>
    /// Picks the first usable adapter the rule prefers (for Tunnel with no preference, the first VPN
    /// adapter that is up). IPv4 is bound when the adapter has IPv4; IPv6 is blocked when the adapter
    /// lacks it (so it cannot leak past the chosen path) or the rule asks. With no usable adapter the
    /// decision is Block for a fail-closed rule, otherwise Default.
    /// </summary>
    public static RouteDecision Decide(RoutingRule rule, IReadOnlyList<AdapterState> adapters)
    {
        if (!rule.Enabled)
        {
            return new RouteDecision(RouteActionKind.Default, null, false, false, "The rule is disabled.");
        }
        if (rule.Action is RouteActionKind.Block or RouteActionKind.Default)
        {
            return new RouteDecision(rule.Action, null, false, rule.Action == RouteActionKind.Block, "The rule says " + rule.Action + ".");
        }

        var usable = adapters.Where(a => a.IsUp && (a.HasIpv4 || a.HasIpv6)).ToList();
        var adapter = rule.Adapters
            .Select(id => usable.FirstOrDefault(a => string.Equals(a.AdapterId, id, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(a => a is not null);
        if (adapter is null && rule.Action == RouteActionKind.Tunnel && rule.Adapters.Count == 0)
        {
            adapter = usable.FirstOrDefault(a => a.Kind == NetworkInterfaceKind.Vpn);
        }
        if (adapter is null)
        {
            return rule.FailClosed
                ? new RouteDecision(RouteActionKind.Block, null, false, true, "No chosen adapter is up; the rule fails closed.")
                : new RouteDecision(RouteActionKind.Default, null, false, false, "No chosen adapter is up; the system's routing is used.");
        }
        return new RouteDecision(rule.Action, adapter, adapter.HasIpv4, !adapter.HasIpv6 || rule.BlockIpv6, $"Through {adapter.Name}.");
    }
}
