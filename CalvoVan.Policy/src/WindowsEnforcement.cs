/*
 * Turns a policy snapshot into PowerShell commands and runs them to put the policy in force.
 * ApplyAsync builds one command list per selected plan: FirewallCommands for firewall rules and
 * QosCommands for bandwidth rules. Each list is run after that plan's Remove command, so the
 * plan's earlier entries are replaced. RunAsync packs commands into scripts of bounded size, runs
 * each in its own powershell process and reports the first error text. On a failed plan,
 * ApplyAsync runs Remove for that plan and for each plan before it, newest first. UndoAsync runs
 * only the Remove commands.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvoVan.Policy;

/// <summary>Which parts of a policy <see cref="WindowsEnforcement"/> puts in force.</summary>
[Flags]
public enum PlanKinds
{
    /// <summary>Allow/block rules in Windows Defender Firewall.</summary>
    Firewall = 1,
    /// <summary>Upload limits and priorities as QoS policies.</summary>
    Qos = 2,
    /// <summary>Both.</summary>
    All = Firewall | Qos,
}

/// <summary>
/// Enforces a snapshot with Windows' own tools through PowerShell: allow/block rules go into
/// Windows Defender Firewall in one group (visible in wf.msc), upload limits and priorities into
/// QoS policies. Each apply replaces what was put there before; when a plan fails, it and the plans
/// applied before it are removed again. Undo removes all of it.
/// </summary>
/// <param name="plans">Which plans to apply.</param>
/// <param name="powerShell">The PowerShell executable, looked up on PATH.</param>
public sealed class WindowsEnforcement(PlanKinds plans = PlanKinds.All, string powerShell = "powershell.exe") : IEnforcementBackend
{
    /// <summary>The firewall rule group and QoS policy name prefix.</summary>
    public const string Group = "CalvoVan";

    // -EncodedCommand carries the script as base64 UTF-16, 8/3 characters per script character;
    // longer scripts are split so each command line stays under Windows' 32767 characters.
    private const int MaxScriptChars = 8000;

    /// <inheritdoc />
    public string Name => plans switch
    {
        PlanKinds.Firewall => "Windows Defender Firewall",
        PlanKinds.Qos => "Windows QoS",
        _ => "Windows Defender Firewall + QoS",
    };

    /// <summary>Whether this process runs with administrator (root) rights.</summary>
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;

    /// <inheritdoc />
    public async Task<EnforcementResult> ApplyAsync(PolicySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        var steps = new List<(PlanKinds Kind, List<string> Commands)>();
        if (plans.HasFlag(PlanKinds.Firewall)) steps.Add((PlanKinds.Firewall, FirewallCommands(snapshot, warnings)));
        if (plans.HasFlag(PlanKinds.Qos)) steps.Add((PlanKinds.Qos, QosCommands(snapshot, warnings)));
        // The preview is every generated command in run order, without the Remove commands; it is
        // returned whether or not anything runs.
        var preview = string.Join(Environment.NewLine, steps.SelectMany(s => s.Commands));

        // The unsupported check comes after the commands are built, so a refused snapshot still
        // returns its warnings and preview, and nothing has run.
        var unsupported = EnforcementPolicySupport.UnsupportedReason(snapshot);
        if (unsupported is not null)
        {
            return EnforcementResult.Failed(warnings, preview, unsupported);
        }

        var started = new List<PlanKinds>();
        foreach (var (kind, commands) in steps)
        {
            // The plan is recorded before it runs, so a plan that fails halfway is rolled back
            // with the ones before it.
            started.Add(kind);
            var error = await RunAsync([Remove(kind), .. commands], cancellationToken).ConfigureAwait(false);
            if (error is not null)
            {
                started.Reverse();
                foreach (var done in started)
                {
                    // Rollback uses CancellationToken.None so it runs to the end whatever the
                    // caller's token does. A cancellation inside RunAsync throws instead of
                    // returning an error, so it leaves without this rollback.
                    if (await RunAsync([Remove(done)], CancellationToken.None).ConfigureAwait(false) is { } undo)
                    {
                        warnings.Add($"The {done} rules could not be rolled back: {undo}");
                    }
                }
                return EnforcementResult.Failed(warnings, preview, error);
            }
        }
        // The count is the number of generated commands over all plans, not counting the Remove
        // commands.
        return new EnforcementResult(true, false, steps.Sum(s => s.Commands.Count), warnings, preview);
    }

    /// <inheritdoc />
    public async Task<EnforcementResult> UndoAsync(CancellationToken cancellationToken = default)
    {
        // Only the plans this instance was built for are removed, firewall first, in one RunAsync
        // call.
        var commands = new[] { PlanKinds.Firewall, PlanKinds.Qos }.Where(k => plans.HasFlag(k)).Select(Remove).ToList();
        var error = await RunAsync(commands, cancellationToken).ConfigureAwait(false);
        return new EnforcementResult(error is null, false, 0, [], string.Empty, error);
    }

    /// <summary>
    /// QoS policies are found by the name prefix "CalvoVan " that QosCommands gives each policy.
    /// SilentlyContinue keeps an empty group or a missing module from stopping a script that runs
    /// with ErrorActionPreference Stop.
    /// </summary>
    private static string Remove(PlanKinds kind) => kind == PlanKinds.Firewall
        ? $"Remove-NetFirewallRule -Group {Quote(Group)} -ErrorAction SilentlyContinue"
        : $"Get-NetQosPolicy -ErrorAction SilentlyContinue | Where-Object Name -like {Quote(Group + " *")} | Remove-NetQosPolicy -Confirm:$false";

    private static List<string> FirewallCommands(PolicySnapshot snapshot, List<string> warnings)
    {
        var commands = new List<string>();
        // Both clocks are read once, so every rule is judged against the same instant.
        var nowUtc = DateTimeOffset.UtcNow;
        var localTime = DateTime.Now;
        // Managed rules come before local ones, then lower Priority first; commands are emitted in
        // that order.
        foreach (var rule in snapshot.Rules.Where(r => r.Enabled).OrderBy(r => r.Layer).ThenBy(r => r.Priority))
        {
            // Expired rules and Mark rules are left out without a warning; Mark rules have no
            // firewall action here.
            if (rule.ExpiresAtUtc is { } expiry && nowUtc >= expiry || rule.Action == FirewallAction.Mark)
            {
                continue;
            }
            if (rule.Schedule is not null && !rule.Schedule.Contains(localTime))
            {
                warnings.Add($"Rule {Short(rule.RuleId)} is outside its schedule and was skipped.");
                continue;
            }
            if (rule.Action == FirewallAction.AskOnce)
            {
                warnings.Add($"Ask rule {Short(rule.RuleId)} needs the network driver and is not enforced.");
                continue;
            }
            var app = rule.AppId is { } id ? snapshot.FindApp(id) : null;
            if (rule.AppId is not null && app is null)
            {
                warnings.Add($"Rule {Short(rule.RuleId)} refers to an unknown application and was skipped.");
                continue;
            }
            // Protocol and Class alone do not count as scope, so a rule that sets only these is
            // refused.
            if (app is null && rule.ServiceName is null && rule.RemoteCidr is null && rule.RemotePorts is null)
            {
                warnings.Add($"Rule {Short(rule.RuleId)} would affect all traffic of the computer and was refused.");
                continue;
            }

            // Ports are written only for TCP or UDP, so an Any rule with ports becomes one command
            // per protocol. [null] gives one command without -Protocol. ICMP with an address picks
            // the family by a colon. Example: Any, Both, port 443 gives 2 directions times 2
            // protocols, 4 commands.
            string?[] protocols = rule.Protocol switch
            {
                NetProtocol.Tcp => ["TCP"],
                NetProtocol.Udp => ["UDP"],
                NetProtocol.Icmp => rule.RemoteCidr is null ? ["ICMPv4", "ICMPv6"] : [rule.RemoteCidr.Contains(':') ? "ICMPv6" : "ICMPv4"],
                _ => rule.RemotePorts is null ? [null] : ["TCP", "UDP"],
            };
            FlowDirection[] directions = rule.Direction == FlowDirection.Both ? [FlowDirection.Outbound, FlowDirection.Inbound] : [rule.Direction];
            var action = rule.Action == FirewallAction.Block ? "Block" : "Allow";
            // The null-forgiving operator rests on the check above: when the other three are null,
            // RemotePorts is set.
            var target = app?.FileName ?? rule.ServiceName ?? rule.RemoteCidr ?? $"port {Ports(rule.RemotePorts!.Value)}";
            foreach (var direction in directions)
            {
                foreach (var protocol in protocols)
                {
                    // The name joins the rule id, direction and protocol, for example
                    // CalvoVan-<id>-OutboundTCP, so each split command gets its own name.
                    var command = new StringBuilder($"New-NetFirewallRule -Group {Quote(Group)}")
                        .Append($" -Name {Quote($"{Group}-{rule.RuleId:N}-{direction}{protocol}")}")
                        .Append($" -DisplayName {Quote($"{Group}: {action} {target} [{Short(rule.RuleId)}]")}")
                        .Append($" -Direction {direction} -Action {action}");
                    if (app is not null) command.Append($" -Program {Quote(app.NormalizedPath)}");
                    if (rule.ServiceName is not null) command.Append($" -Service {Quote(rule.ServiceName)}");
                    if (protocol is not null) command.Append($" -Protocol {protocol}");
                    if (rule.RemotePorts is { } ports) command.Append($" -RemotePort {Quote(Ports(ports))}");
                    // Class is used only when the rule names no address.
                    if (rule.RemoteCidr is not null) command.Append($" -RemoteAddress {Quote(rule.RemoteCidr)}");
                    else if (rule.Class != TrafficClass.Any) command.Append(rule.Class == TrafficClass.Lan ? " -RemoteAddress LocalSubnet" : " -RemoteAddress Internet");
                    commands.Add(command.Append(" | Out-Null").ToString());
                }
            }
        }
        return commands;
    }

    private static List<string> QosCommands(PolicySnapshot snapshot, List<string> warnings)
    {
        var commands = new List<string>();
        foreach (var rule in snapshot.Bandwidth.Where(b => b.Enabled))
        {
            var app = rule.AppId is { } id ? snapshot.FindApp(id) : null;
            // The first matching reason wins. Unlike the firewall check, a protocol other than Any
            // counts as scope here, so a TCP-only rule passes.
            string? skipped =
                rule.AppId is not null && app is null ? "refers to an unknown application" :
                rule.ServiceName is not null ? "is scoped to a service, which QoS policies cannot match" :
                rule.Protocol == NetProtocol.Icmp ? "is for ICMP, which QoS policies cannot match" :
                app is null && rule.RemoteCidr is null && rule.RemotePorts is null && rule.Protocol == NetProtocol.Any ? "would affect all traffic of the computer" :
                null;
            if (skipped is not null)
            {
                warnings.Add($"Speed rule {Short(rule.RuleId)} {skipped} and was skipped.");
                continue;
            }
            // The download limit only adds a warning; the rule is still written for its upload
            // limit and priority.
            if (rule.DownloadBps > 0)
            {
                warnings.Add($"Speed rule {Short(rule.RuleId)}: the download limit needs the network driver; only uploads are limited.");
            }
            // Low maps to 8 and High to 46; Standard sets no DSCP value.
            int? dscp = rule.Priority switch { Priority.Low => 8, Priority.High => 46, _ => null };
            // With no upload limit and Standard priority, nothing is left to enforce, for example
            // a rule with only a download limit, so it is skipped without a warning.
            if (rule.UploadBps == 0 && dscp is null)
            {
                continue;
            }

            var command = new StringBuilder($"New-NetQosPolicy -Name {Quote($"{Group} {rule.RuleId:N}")}");
            if (app is not null) command.Append($" -AppPathNameMatchCondition {Quote(app.NormalizedPath)}");
            if (rule.RemoteCidr is not null) command.Append($" -IPDstPrefixMatchCondition {Quote(rule.RemoteCidr.Contains('/') ? rule.RemoteCidr : rule.RemoteCidr + (rule.RemoteCidr.Contains(':') ? "/128" : "/32"))}");
            if (rule.RemotePorts is { } ports) command.Append($" -IPDstPortStartMatchCondition {ports.From} -IPDstPortEndMatchCondition {ports.To}");
            if (rule.Protocol != NetProtocol.Any) command.Append($" -IPProtocolMatchCondition {rule.Protocol.ToString().ToUpperInvariant()}");
            // Both the rule and the parameter use bits per second, so the value passes through
            // unchanged.
            if (rule.UploadBps > 0) command.Append($" -ThrottleRateActionBitsPerSecond {rule.UploadBps}");
            if (dscp is not null) command.Append($" -DSCPAction {dscp}");
            commands.Add(command.Append(" | Out-Null").ToString());
        }
        return commands;
    }

    /// <summary>Runs the commands, split into scripts that stop at the first error; returns the error or null.</summary>
    private async Task<string?> RunAsync(IReadOnlyList<string> commands, CancellationToken cancellationToken)
    {
        // With Stop, the first failing command ends the script, and PowerShell exits with a
        // nonzero code.
        const string header = "$ErrorActionPreference = 'Stop'";
        // With no commands, one script holding only the header still runs.
        var scripts = new List<StringBuilder> { new(header) };
        foreach (var command in commands)
        {
            // A command that would push the script past MaxScriptChars starts a new script with
            // its own header. Scripts run in turn, so when a later script fails, the earlier ones
            // have already taken effect.
            if (scripts[^1].Length + command.Length > MaxScriptChars) scripts.Add(new StringBuilder(header));
            scripts[^1].Append('\n').Append(command);
        }

        foreach (var script in scripts)
        {
            var start = new ProcessStartInfo(powerShell)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Encoding.Unicode is UTF-16LE, which -EncodedCommand expects. Example: 8000
            // characters make 16000 bytes and about 21336 base64 characters, under the 32767
            // limit.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ToString())) })
            {
                start.ArgumentList.Add(argument);
            }

            Process process;
            try
            {
                // A null process is turned into the same exception, so both failures take one
                // return path.
                process = Process.Start(start) ?? throw new Win32Exception("no process");
            }
            catch (Win32Exception ex)
            {
                return $"PowerShell could not be started ({ex.Message}).";
            }
            using (process)
            {
                // Both streams are read before the wait, so the process cannot block on a full
                // pipe. They use CancellationToken.None so the reads still end after a kill.
                var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
                var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
                try
                {
                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The whole process tree is killed before the cancellation is rethrown, so no
                    // PowerShell is left running.
                    process.Kill(entireProcessTree: true);
                    throw;
                }
                // Standard output is drained and not used; only the error text and exit code
                // decide the result.
                await output.ConfigureAwait(false);
                var error = (await errors.ConfigureAwait(false)).Trim();
                if (process.ExitCode != 0)
                {
                    // Error text is preferred; the exit code is reported only when PowerShell
                    // wrote nothing to standard error.
                    return error.Length > 0 ? error : $"PowerShell exited with code {process.ExitCode}.";
                }
            }
        }
        return null;
    }

    /// <summary>A PowerShell single-quoted string; PowerShell also takes the typographic single quotes as quotes.</summary>
    private static string Quote(string value) => "'" + Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";

    /// <summary>
    /// A single port prints alone: 443-443 gives "443", while 8000-8100 stays "8000-8100".
    /// </summary>
    private static string Ports(PortRange ports) => ports.From == ports.To ? $"{ports.From}" : $"{ports.From}-{ports.To}";

    /// <summary>
    /// Returns the first 8 hex digits of the id, which appear in display names and warnings.
    /// </summary>
    private static string Short(Guid id) => id.ToString("N")[..8];
}
