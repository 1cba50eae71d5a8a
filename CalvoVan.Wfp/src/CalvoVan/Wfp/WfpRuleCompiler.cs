/*
 * Filters a policy snapshot down to the rules that can be enforced, adding a warning for each rule
 * it drops or weakens, then orders the kept rules and turns each into one filter spec per matching
 * layer and address family. Compile drives the work: it calls Expand for every kept rule. For
 * rules with the child option and a process tree, it also calls ChildImages and repeats the same
 * filters for each descendant image. TreeSignature reads the tree the same way, so a caller can
 * compare signatures to know when Compile must run again. Every step appends to the one shared
 * warnings list.
 */
using System.Net;
using CalvoVan.Policy;

namespace CalvoVan.Wfp;

/// <summary>
/// Translates the policy snapshot into WFP filters — pure, no Win32. The same snapshot always
/// produces the same filters in the same order, so applying twice leaves a stable set.
/// Every decision WFP cannot express faithfully becomes a warning instead of a silent change.
/// </summary>
public static class WfpRuleCompiler
{
    /// <param name="snapshot">The policy to compile.</param>
    /// <param name="localTime">Current local time, used for schedules.</param>
    /// <param name="nowUtc">Current time, used to skip expired rules.</param>
    /// <param name="tree">
    /// Process tree for the "applies to child programs" option; null means the option is ignored
    /// with a warning.
    /// </param>
    public static WfpCompileResult Compile(PolicySnapshot snapshot, DateTime localTime, DateTimeOffset nowUtc, IProcessTree? tree = null)
    {
        var warnings = new List<string>();
        if (snapshot.DefaultMode != DefaultPolicyMode.AllowAll)
        {
            warnings.Add($"Default mode '{snapshot.DefaultMode}' needs the network driver and is not enforced; only explicit rules are applied.");
        }

        var selected = new List<(FirewallRule Rule, AppIdentity? App)>();
        // Checks run in a fixed order and the first one that fails decides; expired and Mark rules
        // are dropped silently, and every other drop adds a warning.
        foreach (var rule in snapshot.Rules.Where(r => r.Enabled))
        {
            // A rule counts as expired from the instant nowUtc reaches ExpiresAtUtc, not only
            // after it.
            if (rule.ExpiresAtUtc is { } expiry && nowUtc >= expiry)
            {
                continue;
            }
            if (rule.Schedule is not null && !rule.Schedule.Contains(localTime))
            {
                warnings.Add($"Rule {Short(rule.RuleId)} is outside its schedule and was skipped; apply again when the schedule starts.");
                continue;
            }
            if (rule.Action == FirewallAction.AskOnce)
            {
                warnings.Add($"Ask rule {Short(rule.RuleId)} needs the network driver and is not enforced.");
                continue;
            }
            if (rule.Action == FirewallAction.Mark)
            {
                continue;
            }
            if (rule.ServiceName is not null && !ServiceSid.IsValidName(rule.ServiceName))
            {
                warnings.Add($"Rule {Short(rule.RuleId)} has an invalid service name and was skipped.");
                continue;
            }
            // There is no continue here: the rule is still kept and compiled for the application
            // alone.
            if (rule.ApplyToChildren && tree is null)
            {
                warnings.Add($"Rule {Short(rule.RuleId)} applies to child programs, but the process list is not available; it applies to the application itself only.");
            }
            // A rule whose AppId FindApp cannot resolve is dropped below rather than compiled
            // without an application scope.
            var app = rule.AppId is { } id ? snapshot.FindApp(id) : null;
            if (rule.AppId is not null && app is null)
            {
                warnings.Add($"Rule {Short(rule.RuleId)} refers to an unknown application and was skipped.");
                continue;
            }
            // An unscoped rule would affect all traffic of the whole computer. Refuse it.
            if (app is null && rule.ServiceName is null && rule.RemoteCidr is null && rule.RemotePorts is null)
            {
                warnings.Add($"Rule {Short(rule.RuleId)} would affect all traffic of the computer and was refused.");
                continue;
            }
            // Checking the range here means the TryParseCidr call in Expand always succeeds for a
            // selected rule.
            if (rule.RemoteCidr is not null && !TryParseCidr(rule.RemoteCidr, out _))
            {
                warnings.Add($"Rule {Short(rule.RuleId)} has an invalid address range '{rule.RemoteCidr}' and was skipped.");
                continue;
            }
            selected.Add((rule, app));
        }

        // Earlier entries get the higher weight: layer first, then rule specificity,
        // then priority, then block before allow.
        var ordered = selected
            .OrderBy(x => (int)x.Rule.Layer)
            .ThenByDescending(x => Specificity(x.Rule))
            .ThenBy(x => x.Rule.Priority)
            .ThenBy(x => x.Rule.Action == FirewallAction.Block ? 0 : 1)
            .ToList();
        // The first ordered rule gets weight Count and each later one gets one less, so with three
        // rules the weights are 3, 2 and 1, and none is ever below 1.
        ulong weight = (ulong)ordered.Count;
        var specs = new List<WfpFilterSpec>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var (rule, app) = ordered[i];
            var filterWeight = weight - (ulong)i;
            // One rule yields up to four specs, all sharing this weight and rule id.
            specs.AddRange(Expand(rule, app, filterWeight, warnings));
            if (rule.ApplyToChildren && app is not null && tree is not null)
            {
                foreach (var child in ChildImages(rule, app, tree, warnings))
                {
                    // Each child image reuses the parent's identity with only the path and file
                    // name replaced, so its filters match the child program but keep the rule's
                    // weight.
                    specs.AddRange(Expand(rule, app with { NormalizedPath = child, FileName = Path.GetFileName(child) }, filterWeight, warnings));
                }
            }
        }

        // Speed limits and routing rules produce no filters here, only warnings.
        if (snapshot.Bandwidth.Any(b => b.Enabled && (b.UploadBps > 0 || b.DownloadBps > 0)))
        {
            warnings.Add("Speed limits are not part of the WFP filter backend; they are applied by the Windows QoS backend (upload only).");
        }
        foreach (var route in snapshot.Routing.Where(r => r.Enabled))
        {
            var app = snapshot.FindApp(route.AppId);
            warnings.Add($"Routing rule for {(app?.FileName ?? "an application")} needs the network driver and is not enforced.");
        }

        return new WfpCompileResult(specs, warnings);
    }

    /// <summary>
    /// The descendant images of a rule's application, or nothing when the application is too
    /// broad or the process list cannot be read. The warnings say why.
    /// </summary>
    internal static IReadOnlyList<string> ChildImages(
        FirewallRule rule, AppIdentity app, IProcessTree tree, List<string> warnings)
    {
        if (ProcessTreeLogic.IsTooBroad(app.NormalizedPath))
        {
            warnings.Add($"Rule {Short(rule.RuleId)}: {app.FileName} starts too many different programs for the child setting; it applies to the program itself only.");
            return Array.Empty<string>();
        }
        IReadOnlyList<string> images;
        try
        {
            // Only Win32Exception and InvalidOperationException become a warning; any other
            // exception from the tree propagates out of Compile.
            images = tree.DescendantImages(app.NormalizedPath);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            warnings.Add($"Rule {Short(rule.RuleId)}: the process list could not be read ({ex.Message}); the child programs are not covered.");
            return Array.Empty<string>();
        }
        // Past 64 images only the first 64 are returned, in the order DescendantImages gave them.
        if (images.Count > 64)
        {
            warnings.Add($"Rule {Short(rule.RuleId)}: {images.Count} child programs were found; only the first 64 are covered.");
            return images.Take(64).ToArray();
        }
        return images;
    }

    /// <summary>
    /// A signature of the child images the enabled child rules currently cover; when it changes,
    /// the rules need to be compiled again.
    /// </summary>
    public static string TreeSignature(PolicySnapshot snapshot, IProcessTree tree)
    {
        var parts = new List<string>();
        // The filter keeps only enabled child rules that carry an AppId, which is why AppId!.Value
        // below always has a value.
        foreach (var rule in snapshot.Rules.Where(r => r.Enabled && r.ApplyToChildren && r.AppId.HasValue))
        {
            var app = snapshot.FindApp(rule.AppId!.Value);
            // Unknown and too-broad applications contribute nothing, just as Compile covers no
            // children for them.
            if (app is null || ProcessTreeLogic.IsTooBroad(app.NormalizedPath))
            {
                continue;
            }
            try
            {
                // Each entry is the rule's eight-character id, a colon, and its first 64 images
                // joined by '|', the same cap ChildImages applies; entries are joined by ';' in
                // rule order.
                parts.Add(rule.RuleId.ToString("N")[..8] + ":"
                        + string.Join('|', tree.DescendantImages(app.NormalizedPath).Take(64)));
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A failed read becomes the literal entry "error", so a tree that starts or stops
                // failing still changes the signature.
                parts.Add("error");
            }
        }
        return string.Join(';', parts);
    }

    private static IEnumerable<WfpFilterSpec> Expand(
        FirewallRule rule, AppIdentity? app, ulong weight, List<string> warnings)
    {
        // Every action other than Block becomes Permit; Compile has already removed AskOnce and
        // Mark rules.
        var action = rule.Action == FirewallAction.Block ? WfpAction.Block : WfpAction.Permit;
        var layers = new List<WfpLayer>();
        // Direction Both adds all four layers: the two connect layers for outgoing traffic and the
        // two recv-accept layers for incoming traffic.
        if (rule.Direction is FlowDirection.Outbound or FlowDirection.Both)
        {
            layers.AddRange(new[] { WfpLayer.ConnectV4, WfpLayer.ConnectV6 });
        }
        if (rule.Direction is FlowDirection.Inbound or FlowDirection.Both)
        {
            layers.AddRange(new[] { WfpLayer.RecvAcceptV4, WfpLayer.RecvAcceptV6 });
        }

        // An explicit address range is more exact than a class; it takes precedence.
        IpRange? cidr = null;
        // Class is ignored whenever an address range is present, with a warning if a class was
        // also set.
        if (rule.RemoteCidr is not null && TryParseCidr(rule.RemoteCidr, out var parsed))
        {
            cidr = parsed;
            if (rule.Class != TrafficClass.Any)
            {
                warnings.Add($"Rule {Short(rule.RuleId)}: the address range takes precedence over the LAN/Internet setting.");
            }
        }

        foreach (var layer in layers)
        {
            bool v6 = layer is WfpLayer.ConnectV6 or WfpLayer.RecvAcceptV6;
            // With an IPv4 range and direction Both, only ConnectV4 and RecvAcceptV4 get a filter,
            // so the rule yields two specs instead of four.
            if (cidr is { } range && range.IsV6 != v6)
            {
                continue; // an IPv4 range has no meaning on IPv6 layers and vice versa
            }
            // The conditions list is never empty, because Compile refuses rules with no
            // application, service, range or ports.
            var conditions = new List<WfpCondition>();
            if (app is not null)
            {
                conditions.Add(new AppIdCondition(app.NormalizedPath));
            }
            if (rule.ServiceName is not null)
            {
                conditions.Add(new ServiceCondition(rule.ServiceName));
            }
            if (rule.Protocol != NetProtocol.Any)
            {
                conditions.Add(new ProtocolCondition(ProtocolNumber(rule.Protocol, v6)));
            }
            if (rule.RemotePorts is { } ports)
            {
                conditions.Add(new RemotePortCondition(ports.From, ports.To));
            }
            if (cidr is { } c)
            {
                conditions.Add(new RemoteAddressCondition(new[] { c }));
            }
            else if (rule.Class == TrafficClass.Lan)
            {
                conditions.Add(new RemoteAddressCondition(NetworkRanges.Lan(v6)));
            }
            else if (rule.Class == TrafficClass.Internet)
            {
                conditions.Add(new RemoteAddressCondition(NetworkRanges.Internet(v6)));
            }

            // The display name falls back from file name to service name to range text to the word
            // network.
            string target = app?.FileName ?? rule.ServiceName ?? rule.RemoteCidr ?? "network";
            string name = $"CalvoVan: {action} {(layer is WfpLayer.ConnectV4 or WfpLayer.ConnectV6 ? "outgoing" : "incoming")} {target} [{Short(rule.RuleId)}]";
            yield return new WfpFilterSpec(rule.RuleId, name, layer, action, weight, conditions);
        }
    }

    /// <summary>
    /// Tcp and Udp map to their IP protocol numbers; every other value maps to ICMP (1) or ICMPv6
    /// (58), depending on the layer's family.
    /// </summary>
    private static byte ProtocolNumber(NetProtocol protocol, bool v6) => protocol switch
    {
        NetProtocol.Tcp => 6,
        NetProtocol.Udp => 17,
        _ => (byte)(v6 ? 58 : 1), // ICMPv6 : ICMP
    };

    /// <summary>Accepts a CIDR ("10.0.0.0/8") or a single address ("10.0.0.5").</summary>
    private static bool TryParseCidr(string text, out IpRange range)
    {
        range = default;
        if (IPNetwork.TryParse(text, out var network))
        {
            range = IpRange.FromCidr(network.BaseAddress, network.PrefixLength);
            return true;
        }
        if (IPAddress.TryParse(text, out var address))
        {
            range = IpRange.FromCidr(address, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A higher score means more specific: an application or service scores 4, a range 2, and
    /// ports, class, protocol and a single direction 1 each, so an outbound TCP rule for one
    /// application scores 6.
    /// </summary>
    private static int Specificity(FirewallRule r) =>
        (r.AppId.HasValue || r.ServiceName is not null ? 4 : 0)
        + (r.RemoteCidr is not null ? 2 : 0)
        + (r.RemotePorts is not null ? 1 : 0)
        + (r.Class != TrafficClass.Any ? 1 : 0)
        + (r.Protocol != NetProtocol.Any ? 1 : 0)
        + (r.Direction != FlowDirection.Both ? 1 : 0);

    /// <summary>
    /// Returns the first eight hex digits of the GUID, which identify rules in warnings and filter
    /// names.
    /// </summary>
    private static string Short(Guid id) => id.ToString("N")[..8];
}
