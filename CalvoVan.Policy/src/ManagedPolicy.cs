using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvoVan.Core.Enums;

namespace CalvoVan.Policy;

/// <summary>The policy document the server sends an agent (JSON; see <see cref="ManagedPolicySerializer"/>).</summary>
public sealed record ManagedPolicyDocument
{
    /// <summary>The only format version this agent reads.</summary>
    public const int CurrentSchema = 1;

    /// <summary>Format version; the JSON always carries it (a document without it reads as 0 and is refused).</summary>
    public int Schema { get; init; }
    /// <summary>Which policy this is.</summary>
    public Guid PolicyId { get; init; }
    /// <summary>Grows with every change of the policy.</summary>
    public long Version { get; init; }
    /// <summary>A name to show.</summary>
    public string? Name { get; init; }
    /// <summary>What happens to traffic no rule matches.</summary>
    public DefaultPolicyMode DefaultMode { get; init; } = DefaultPolicyMode.AllowAll;
    /// <summary>The rules, in order.</summary>
    public IReadOnlyList<ManagedPolicyRule> Rules { get; init; } = [];
}

/// <summary>
/// One rule of a managed policy. The target is a program path (C:\Games\game.exe; environment
/// variables are expanded), an address or CIDR (203.0.113.0/24), a port or range (443, 8000-8100)
/// or service:Name.
/// </summary>
public sealed record ManagedPolicyRule
{
    /// <summary>Stable id; when absent one is derived from the policy id and the rule's position.</summary>
    public Guid? Id { get; init; }
    /// <summary>What the rule does.</summary>
    public PolicyAction Action { get; init; }
    /// <summary>What the rule applies to.</summary>
    public string Target { get; init; } = string.Empty;
    /// <summary>Which way the traffic flows.</summary>
    public FlowDirection Direction { get; init; } = FlowDirection.Both;
    /// <summary>The transport.</summary>
    public NetProtocol Protocol { get; init; }
    /// <summary>Upload limit (bits per second) of a LimitBandwidth rule.</summary>
    public ulong UploadBps { get; init; }
    /// <summary>Download limit (bits per second) of a LimitBandwidth rule.</summary>
    public ulong DownloadBps { get; init; }
    /// <summary>The priority a SetPriority rule gives.</summary>
    public Priority? Priority { get; init; }
    /// <summary>When set, the rule is in force only inside this weekly window.</summary>
    public WeeklySchedule? Schedule { get; init; }
    /// <summary>When set, the rule is no longer in force from this instant on.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

/// <summary>Reads managed policy documents and computes their checksums.</summary>
public static class ManagedPolicySerializer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Hex SHA-256 (upper case) of the exact bytes.</summary>
    public static string Checksum(ReadOnlySpan<byte> json) => Convert.ToHexString(SHA256.HashData(json));

    /// <summary>Hex SHA-256 (upper case) of the text's UTF-8 bytes; the same value as for those bytes.</summary>
    public static string Checksum(string json) => Checksum(Encoding.UTF8.GetBytes(json));

    /// <summary>Reads a document; null for the JSON literal null. Throws <see cref="JsonException"/> for malformed JSON.</summary>
    public static ManagedPolicyDocument? Deserialize(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<ManagedPolicyDocument>(json, Options);
}

/// <summary>The outcome of compiling a managed policy.</summary>
/// <param name="Errors">Broken rules; any error refuses the whole document.</param>
/// <param name="Warnings">What was left out for now (rules outside their schedule or expired).</param>
/// <param name="Bundle">The rules in force at the compile time.</param>
/// <param name="ActiveSignature">Which scheduled or expiring rules are in force; it changes when a window opens or closes or a rule expires.</param>
public sealed record ManagedPolicyCompilation(IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, PolicyBundle Bundle, string ActiveSignature)
{
    /// <summary>Whether the document can be applied.</summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>Turns a managed policy document into a <see cref="PolicyBundle"/> for a given moment.</summary>
public static class ManagedPolicyCompiler
{
    /// <summary>
    /// Block and Allow become firewall rules, MonitorOnly and AlertOnly firewall rules with the Mark
    /// action, LimitBandwidth and SetPriority bandwidth rules. Rules outside their schedule at
    /// <paramref name="localNow"/> or expired at <paramref name="utcNow"/> are left out. Program
    /// paths pass through <paramref name="expandPath"/> (environment variables by default).
    /// </summary>
    public static ManagedPolicyCompilation Compile(ManagedPolicyDocument document, DateTimeOffset utcNow, DateTime localNow, Func<string, string>? expandPath = null)
    {
        expandPath ??= Environment.ExpandEnvironmentVariables;
        var errors = new List<string>();
        var warnings = new List<string>();
        if (document.Schema != ManagedPolicyDocument.CurrentSchema)
        {
            errors.Add($"Policy format {document.Schema} is not supported (expected {ManagedPolicyDocument.CurrentSchema}).");
        }
        if (document.PolicyId == Guid.Empty)
        {
            errors.Add("The policy has no id.");
        }

        var apps = new List<AppIdentity>();
        var firewall = new List<FirewallRule>();
        var bandwidth = new List<BandwidthRule>();
        var signature = new StringBuilder();
        for (var i = 0; i < document.Rules.Count; i++)
        {
            var rule = document.Rules[i];
            var ruleId = rule.Id ?? new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{document.PolicyId:N}/{i}")).AsSpan(0, 16));
            var label = $"Rule {i + 1} ({rule.Action} {rule.Target})";
            var target = ParseTarget(rule.Target, expandPath, out var targetError);
            var error = targetError
                ?? (!Enum.IsDefined(rule.Action) ? "has an unknown action" : null)
                ?? (target.Ports is not null && rule.Protocol == NetProtocol.Icmp ? "names ports for ICMP" : null)
                ?? (rule.Action == PolicyAction.LimitBandwidth && rule.UploadBps == 0 && rule.DownloadBps == 0 ? "sets no upload or download limit" : null)
                ?? (rule.Action == PolicyAction.SetPriority && rule.Priority is null ? "sets no priority" : null)
                ?? (rule.Schedule is { Days.Count: 0 } ? "has a schedule without days" : null);
            if (error is not null)
            {
                errors.Add($"{label} {error}.");
                continue;
            }
            if (rule.Schedule is not null || rule.ExpiresAtUtc is not null)
            {
                var open = (rule.Schedule?.Contains(localNow) ?? true) && (rule.ExpiresAtUtc is not { } expiry || utcNow < expiry);
                signature.Append($"{ruleId:N}={(open ? 1 : 0)};");
                if (!open)
                {
                    warnings.Add($"{label} is outside its schedule or expired and is not in force now.");
                    continue;
                }
            }

            var app = target.Path is null ? null : AppIdentity.FromPath(target.Path);
            if (app is not null && !apps.Any(a => a.AppId == app.AppId))
            {
                apps.Add(app);
            }
            if (rule.Action is PolicyAction.LimitBandwidth or PolicyAction.SetPriority)
            {
                bandwidth.Add(new BandwidthRule
                {
                    RuleId = ruleId, AppId = app?.AppId, ServiceName = target.Service, RemoteCidr = target.Cidr, RemotePorts = target.Ports,
                    Protocol = rule.Protocol, UploadBps = rule.UploadBps, DownloadBps = rule.DownloadBps, Priority = rule.Priority ?? Priority.Standard,
                });
                continue;
            }
            firewall.Add(new FirewallRule
            {
                RuleId = ruleId, Layer = RuleLayer.Managed, Priority = i, Direction = rule.Direction, Protocol = rule.Protocol, ExpiresAtUtc = rule.ExpiresAtUtc,
                Action = rule.Action switch { PolicyAction.Block => FirewallAction.Block, PolicyAction.Allow => FirewallAction.Allow, _ => FirewallAction.Mark },
                AppId = app?.AppId, ServiceName = target.Service, RemoteCidr = target.Cidr, RemotePorts = target.Ports,
            });
        }

        var bundle = new PolicyBundle { DefaultMode = document.DefaultMode, Apps = apps, Rules = firewall, Bandwidth = bandwidth };
        return new ManagedPolicyCompilation(errors, warnings, bundle, signature.ToString());
    }

    private sealed record Target(string? Path = null, string? Service = null, string? Cidr = null, PortRange? Ports = null);

    private static Target ParseTarget(string text, Func<string, string> expandPath, out string? error)
    {
        error = null;
        text = text.Trim();
        if (text.StartsWith("service:", StringComparison.OrdinalIgnoreCase))
        {
            var name = text["service:".Length..].Trim();
            if (name.Length == 0) error = "names no service";
            return new Target(Service: name);
        }
        var dash = text.IndexOf('-');
        if (text.Length > 0 && text.All(c => char.IsAsciiDigit(c) || c == '-'))
        {
            if (int.TryParse(dash < 0 ? text : text[..dash], out var from) && int.TryParse(dash < 0 ? text : text[(dash + 1)..], out var to)
                && from is >= 1 and <= 65535 && to is >= 1 and <= 65535 && from <= to)
            {
                return new Target(Ports: new PortRange(from, to));
            }
            error = "has an invalid port or port range";
            return new Target();
        }
        if (IPAddress.TryParse(text, out var address))
        {
            return new Target(Cidr: address.ToString());
        }
        if (IPNetwork.TryParse(text, out var network))
        {
            return new Target(Cidr: network.ToString());
        }
        if (IPAddress.TryParse(text.Split('/')[0], out _))
        {
            error = "has an invalid address range";
            return new Target();
        }
        var path = expandPath(text);
        if (path.IndexOfAny(['\\', '/']) < 0)
        {
            error = "is not a program path, an address, a port or service:Name";
            return new Target();
        }
        return new Target(Path: path);
    }
}
