using System.Security.Cryptography;
using System.Text;

namespace CalvoVan.Policy;

/// <summary>What happens to traffic no rule matches.</summary>
public enum DefaultPolicyMode
{
    /// <summary>Traffic no rule matches is allowed.</summary>
    AllowAll,
    /// <summary>The user is asked about traffic no rule matches.</summary>
    AskUnknown,
    /// <summary>Traffic no rule matches is blocked.</summary>
    BlockAll,
}

/// <summary>What a firewall rule does with matching traffic.</summary>
public enum FirewallAction { Allow, Block, AskOnce, Mark }

/// <summary>Which way a rule's traffic flows.</summary>
public enum FlowDirection { Outbound, Inbound, Both }

/// <summary>Which remote addresses a rule covers when it names no range.</summary>
public enum TrafficClass { Any, Lan, Internet }

/// <summary>The transport a rule matches.</summary>
public enum NetProtocol { Any, Tcp, Udp, Icmp }

/// <summary>Where a rule comes from; lower layers are evaluated first.</summary>
public enum RuleLayer { Managed, Local }

/// <summary>Traffic priority; a higher priority gets a larger share of a shared link.</summary>
public enum Priority { Low, Standard, High }

/// <summary>An inclusive remote port range.</summary>
public readonly record struct PortRange(int From, int To);

/// <summary>A weekly time window in local time; a window whose end is not after its start runs past midnight.</summary>
public sealed record WeeklySchedule(IReadOnlyList<DayOfWeek> Days, TimeOnly From, TimeOnly To)
{
    /// <summary>Whether <paramref name="localTime"/> falls inside the window.</summary>
    public bool Contains(DateTime localTime)
    {
        var time = TimeOnly.FromDateTime(localTime);
        if (From < To)
        {
            return Days.Contains(localTime.DayOfWeek) && time >= From && time < To;
        }
        return (Days.Contains(localTime.DayOfWeek) && time >= From)
            || (Days.Contains(localTime.AddDays(-1).DayOfWeek) && time < To);
    }
}

/// <summary>A program a policy refers to.</summary>
public sealed record AppIdentity(Guid AppId, string NormalizedPath, string FileName)
{
    /// <summary>The identity of the program at <paramref name="path"/>; the same path (in any letter case) always gives the same id.</summary>
    public static AppIdentity FromPath(string path)
    {
        var normalized = path.Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized.ToUpperInvariant()));
        return new AppIdentity(new Guid(hash.AsSpan(0, 16)), normalized, normalized[(normalized.LastIndexOfAny(['\\', '/']) + 1)..]);
    }
}

/// <summary>One allow/block/ask/mark rule.</summary>
public sealed record FirewallRule
{
    /// <summary>Stable id of the rule.</summary>
    public required Guid RuleId { get; init; }
    /// <summary>Whether the rule is in force.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>From this instant on the rule no longer applies.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>When set, the rule applies only inside this window.</summary>
    public WeeklySchedule? Schedule { get; init; }
    /// <summary>What the rule does.</summary>
    public FirewallAction Action { get; init; }
    /// <summary>The Windows service the rule is scoped to.</summary>
    public string? ServiceName { get; init; }
    /// <summary>Whether programs the application starts are covered too.</summary>
    public bool ApplyToChildren { get; init; }
    /// <summary>The application (see <see cref="PolicySnapshot.FindApp(Guid)"/>) the rule is scoped to.</summary>
    public Guid? AppId { get; init; }
    /// <summary>A remote address or CIDR range.</summary>
    public string? RemoteCidr { get; init; }
    /// <summary>Remote ports.</summary>
    public PortRange? RemotePorts { get; init; }
    /// <summary>Where the rule comes from.</summary>
    public RuleLayer Layer { get; init; }
    /// <summary>Order among rules of the same layer and specificity; lower first.</summary>
    public int Priority { get; init; }
    /// <summary>Which way the traffic flows.</summary>
    public FlowDirection Direction { get; init; } = FlowDirection.Both;
    /// <summary>Remote address class when no range is given.</summary>
    public TrafficClass Class { get; init; }
    /// <summary>The transport.</summary>
    public NetProtocol Protocol { get; init; }
}

/// <summary>A speed limit and/or priority for matching traffic.</summary>
public sealed record BandwidthRule
{
    /// <summary>Stable id of the rule.</summary>
    public required Guid RuleId { get; init; }
    /// <summary>Whether the rule is in force.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>The application the rule is scoped to.</summary>
    public Guid? AppId { get; init; }
    /// <summary>The Windows service the rule is scoped to.</summary>
    public string? ServiceName { get; init; }
    /// <summary>A remote address or CIDR range.</summary>
    public string? RemoteCidr { get; init; }
    /// <summary>Remote ports.</summary>
    public PortRange? RemotePorts { get; init; }
    /// <summary>The transport.</summary>
    public NetProtocol Protocol { get; init; }
    /// <summary>Upload limit in bits per second; 0 is none.</summary>
    public ulong UploadBps { get; init; }
    /// <summary>Download limit in bits per second; 0 is none.</summary>
    public ulong DownloadBps { get; init; }
    /// <summary>Priority of the matching traffic.</summary>
    public Priority Priority { get; init; } = Priority.Standard;
}

/// <summary>Sends one application's traffic through chosen adapters.</summary>
public sealed record RoutingRule
{
    /// <summary>Stable id of the rule.</summary>
    public required Guid RuleId { get; init; }
    /// <summary>Whether the rule is in force.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>The application whose traffic is routed.</summary>
    public required Guid AppId { get; init; }
    /// <summary>Direct (through a chosen adapter), Tunnel (through a VPN adapter) or Block.</summary>
    public RouteActionKind Action { get; init; } = RouteActionKind.Direct;
    /// <summary>Adapter ids in order of preference; for Tunnel, empty means any VPN adapter.</summary>
    public IReadOnlyList<string> Adapters { get; init; } = [];
    /// <summary>When no adapter is usable, block instead of falling back to the system's routing.</summary>
    public bool FailClosed { get; init; }
    /// <summary>Block IPv6 even when the adapter has it.</summary>
    public bool BlockIpv6 { get; init; }
}

/// <summary>The compiled content of a policy, ready for <see cref="PolicySnapshot.Compile"/>.</summary>
public sealed record PolicyBundle
{
    /// <summary>What happens to traffic no rule matches.</summary>
    public DefaultPolicyMode DefaultMode { get; init; } = DefaultPolicyMode.AllowAll;
    /// <summary>The applications the rules refer to.</summary>
    public IReadOnlyList<AppIdentity> Apps { get; init; } = [];
    /// <summary>Firewall rules.</summary>
    public IReadOnlyList<FirewallRule> Rules { get; init; } = [];
    /// <summary>Speed limits and priorities.</summary>
    public IReadOnlyList<BandwidthRule> Bandwidth { get; init; } = [];
    /// <summary>Routing rules.</summary>
    public IReadOnlyList<RoutingRule> Routing { get; init; } = [];
}
