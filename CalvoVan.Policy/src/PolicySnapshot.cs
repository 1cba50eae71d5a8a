namespace CalvoVan.Policy;

/// <summary>An immutable policy the enforcement backends apply, with its applications indexed.</summary>
public sealed class PolicySnapshot
{
    private readonly Dictionary<Guid, AppIdentity> _byId;
    private readonly Dictionary<string, AppIdentity> _byPath;

    private PolicySnapshot(PolicyBundle bundle)
    {
        DefaultMode = bundle.DefaultMode;
        Rules = bundle.Rules.ToArray();
        Bandwidth = bundle.Bandwidth.ToArray();
        Routing = bundle.Routing.ToArray();
        _byId = bundle.Apps.DistinctBy(a => a.AppId).ToDictionary(a => a.AppId);
        _byPath = bundle.Apps.DistinctBy(a => a.NormalizedPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(a => a.NormalizedPath, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What happens to traffic no rule matches.</summary>
    public DefaultPolicyMode DefaultMode { get; }

    /// <summary>Firewall rules.</summary>
    public IReadOnlyList<FirewallRule> Rules { get; }

    /// <summary>Speed limits and priorities.</summary>
    public IReadOnlyList<BandwidthRule> Bandwidth { get; }

    /// <summary>Routing rules.</summary>
    public IReadOnlyList<RoutingRule> Routing { get; }

    /// <summary>Builds the snapshot of a compiled bundle.</summary>
    public static PolicySnapshot Compile(PolicyBundle bundle) => new(bundle);

    /// <summary>The application with this id, or null.</summary>
    public AppIdentity? FindApp(Guid appId) => _byId.GetValueOrDefault(appId);

    /// <summary>The application at this path (any letter case), or null.</summary>
    public AppIdentity? FindApp(string path) => _byPath.GetValueOrDefault(path.Trim());
}
