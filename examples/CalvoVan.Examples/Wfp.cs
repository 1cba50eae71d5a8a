using CalvoVan.Policy;
using CalvoVan.Wfp;

namespace CalvoVan.Examples;

/// <summary>WFP rule compilation: a one-rule policy from the user's input, compiled to the filters WFP would get.</summary>
public static class WfpExample
{
    /// <summary>
    /// Arguments: a program path, then what it may not reach - "lan", "internet", an address or a CIDR
    /// range - and optionally a remote port. The rule also covers the program's child processes.
    /// </summary>
    public static Task RunAsync(string[] args)
    {
        var app = AppIdentity.FromPath(args.ElementAtOrDefault(0) ?? @"C:\Program Files\Browser\browser.exe");
        var target = args.ElementAtOrDefault(1) ?? "internet";
        var rule = new FirewallRule
        {
            RuleId = Guid.NewGuid(),
            Action = FirewallAction.Block,
            AppId = app.AppId,
            ApplyToChildren = true,
            Class = target == "lan" ? TrafficClass.Lan : target == "internet" ? TrafficClass.Internet : TrafficClass.Any,
            RemoteCidr = target is "lan" or "internet" ? null : target,
            RemotePorts = int.TryParse(args.ElementAtOrDefault(2), out var port) ? new PortRange(port, port) : null,
        };
        var snapshot = PolicySnapshot.Compile(new PolicyBundle { Apps = [app], Rules = [rule] });

        // The live process tree; off Windows it cannot be read, which the compiler reports as a warning.
        var compiled = WfpRuleCompiler.Compile(snapshot, DateTime.Now, DateTimeOffset.UtcNow, new SystemProcessTree());
        foreach (var filter in compiled.Filters)
            Console.WriteLine($"{filter.Name}: {filter.Describe()}");
        foreach (var warning in compiled.Warnings)
            Console.WriteLine($"warning: {warning}");
        Console.WriteLine($"{compiled.Filters.Count} filters, {compiled.Warnings.Count} warnings");
        return Task.CompletedTask;
    }
}
