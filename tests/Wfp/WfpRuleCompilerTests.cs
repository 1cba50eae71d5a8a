/*
 * Checks the compiler that turns a policy snapshot into filter specs for a given local time, UTC
 * instant and process tree. It also checks the LAN/Internet address tables and the service SID
 * helper. The first test pins the exact order, layer, weight and action of the filters for three
 * rules. The second feeds rules that must be dropped or weakened, then counts the warnings and the
 * filters that remain. The last two check that the address tables split each family cleanly and
 * that service names are validated.
 */
using System.Net;
using CalvoVan.Policy;
using CalvoVan.Wfp;

namespace CalvoVan.Tests.Wfp;

public class WfpRuleCompilerTests
{
    /// <summary>
    /// Process tree backed by a delegate, so each test decides which child images a path returns,
    /// or which exception it throws.
    /// </summary>
    private sealed class Tree(Func<string, IReadOnlyList<string>> images) : IProcessTree
    {
        public IReadOnlyList<string> DescendantImages(string applicationPath) => images(applicationPath);
    }

    private static readonly DateTime Local = new(2025, 3, 3, 12, 0, 0); // a Monday
    /// <summary>
    /// Now is compared with rule expiry times; Local is the wall-clock time used for weekly
    /// schedules, which puts the Sunday-only rule out of schedule.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 3, 11, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The given eight characters start the rule id, so output can be matched by the first eight
    /// characters of each filter's RuleId.
    /// </summary>
    private static FirewallRule Rule(string id, FirewallAction action = FirewallAction.Block) =>
        new() { RuleId = Guid.Parse(id + "-0000-0000-0000-000000000000"), Action = action };

    /// <summary>
    /// Formats the filter's single remote-address condition as comma-joined from-to pairs.
    /// </summary>
    private static string Ranges(WfpFilterSpec spec) =>
        string.Join(",", spec.Conditions.OfType<RemoteAddressCondition>().Single().Ranges.Select(r => $"{r.FromAddress}-{r.ToAddressValue}"));

    [Fact]
    public void Compile_turns_rules_into_weighted_filters_per_direction_and_family()
    {
        var app = AppIdentity.FromPath(@"C:\Apps\Browser\browser.exe");
        var snapshot = PolicySnapshot.Compile(new PolicyBundle
        {
            Apps = [app],
            Rules =
            [
                Rule("00000002", FirewallAction.Allow) with { RemoteCidr = "10.0.0.0/8" },
                Rule("00000001") with { AppId = app.AppId, Direction = FlowDirection.Outbound, Class = TrafficClass.Internet, Protocol = NetProtocol.Tcp, ApplyToChildren = true },
                Rule("00000003", FirewallAction.Allow) with { Direction = FlowDirection.Inbound, Class = TrafficClass.Lan, Protocol = NetProtocol.Udp, RemotePorts = new PortRange(80, 81) },
            ],
        });
        // Only the browser path has a child image, so ApplyToChildren adds filters for helper.exe
        // as well.
        var tree = new Tree(path => path == app.NormalizedPath ? [@"C:\Apps\Browser\helper.exe"] : []);

        var result = WfpRuleCompiler.Compile(snapshot, Local, Now, tree);

        Assert.Empty(result.Warnings);
        Assert.Equal(
            [
                "00000001 ConnectV4 3 Block browser.exe", "00000001 ConnectV6 3 Block browser.exe",
                "00000001 ConnectV4 3 Block helper.exe", "00000001 ConnectV6 3 Block helper.exe",
                "00000003 RecvAcceptV4 2 Permit ", "00000003 RecvAcceptV6 2 Permit ",
                "00000002 ConnectV4 1 Permit ", "00000002 RecvAcceptV4 1 Permit ",
            ],
            result.Filters.Select(f => $"{f.RuleId.ToString()[..8]} {f.Layer} {f.Weight} {f.Action} " +
                Path.GetFileName(f.Conditions.OfType<AppIdCondition>().SingleOrDefault()?.Path.Replace('\\', '/'))));

        // Index 1 is the IPv6 outbound block for the browser, carrying TCP protocol 6 and the IPv6
        // Internet ranges.
        var outgoing = result.Filters[1];
        Assert.Contains(new ProtocolCondition(6), outgoing.Conditions);
        Assert.Equal(NetworkRanges.Internet(true), outgoing.Conditions.OfType<RemoteAddressCondition>().Single().Ranges);
        // Index 2 is the child's IPv4 block, and it keeps the child's full path.
        Assert.Equal(@"C:\Apps\Browser\helper.exe", result.Filters[2].Conditions.OfType<AppIdCondition>().Single().Path);

        // Index 4 is the inbound IPv4 permit, with UDP protocol 17, ports 80 to 81 and the IPv4
        // LAN ranges. Index 6 is the address rule's outbound filter, with the CIDR expanded to its
        // first and last address.
        var incoming = result.Filters[4];
        Assert.Contains(new ProtocolCondition(17), incoming.Conditions);
        Assert.Contains(new RemotePortCondition(80, 81), incoming.Conditions);
        Assert.Equal(NetworkRanges.Lan(false), incoming.Conditions.OfType<RemoteAddressCondition>().Single().Ranges);
        Assert.Equal("10.0.0.0-10.255.255.255", Ranges(result.Filters[6]));
    }

    [Fact]
    public void Compile_warns_for_each_rule_it_drops_or_weakens()
    {
        var app = AppIdentity.FromPath(@"C:\Tools\tool.exe");
        var shell = AppIdentity.FromPath(@"C:\Windows\System32\cmd.exe");
        var crowded = AppIdentity.FromPath(@"C:\Tools\launcher.exe");
        var snapshot = PolicySnapshot.Compile(new PolicyBundle
        {
            DefaultMode = DefaultPolicyMode.AskUnknown,
            Apps = [app, shell, crowded],
            Rules =
            [
                Rule("a0000001") with { AppId = app.AppId, ExpiresAtUtc = Now },
                Rule("a0000002") with { AppId = app.AppId, Schedule = new WeeklySchedule([DayOfWeek.Sunday], new TimeOnly(8, 0), new TimeOnly(9, 0)) },
                Rule("a0000003", FirewallAction.AskOnce) with { AppId = app.AppId },
                Rule("a0000004", FirewallAction.Mark) with { AppId = app.AppId },
                Rule("a0000005") with { ServiceName = @"bad\name" },
                Rule("a0000006") with { AppId = Guid.NewGuid() },
                Rule("a0000007"),
                Rule("a0000008") with { RemoteCidr = "10.0.0.300/8" },
                Rule("a0000009") with { RemoteCidr = "192.168.1.5", Class = TrafficClass.Internet },
                Rule("a000000a") with { AppId = shell.AppId, ApplyToChildren = true },
                Rule("a000000b") with { AppId = app.AppId, ApplyToChildren = true },
                Rule("a000000c") with { AppId = crowded.AppId, ApplyToChildren = true },
                Rule("a000000d", FirewallAction.Allow) with { AppId = app.AppId, Enabled = false },
            ],
        });
        // The launcher reports 70 children; any other path throws, and the compiler must turn that
        // into a warning instead of failing.
        var tree = new Tree(path => path == crowded.NormalizedPath
            ? Enumerable.Range(0, 70).Select(i => $@"C:\Tools\child{i}.exe").ToArray()
            : throw new InvalidOperationException("snapshot refused"));

        var result = WfpRuleCompiler.Compile(snapshot, Local, Now, tree);

        string For(string id) => string.Join(" | ", result.Warnings.Where(w => w.Contains(id)));
        // The expired rule, the Mark rule and the disabled rule produce no warning. Each of the
        // other ten rules gives one, and the AskUnknown default gives the first, making 11.
        Assert.Contains("'AskUnknown' needs the network driver", result.Warnings[0]);
        Assert.Empty(For("a0000001"));
        Assert.Contains("outside its schedule", For("a0000002"));
        Assert.Contains("Ask rule", For("a0000003"));
        Assert.Empty(For("a0000004"));
        Assert.Contains("invalid service name", For("a0000005"));
        Assert.Contains("unknown application", For("a0000006"));
        Assert.Contains("all traffic of the computer", For("a0000007"));
        Assert.Contains("invalid address range", For("a0000008"));
        Assert.Contains("takes precedence over the LAN/Internet", For("a0000009"));
        Assert.Contains("starts too many different programs", For("a000000a"));
        Assert.Contains("snapshot refused", For("a000000b"));
        Assert.Contains("70 child programs were found; only the first 64", For("a000000c"));
        Assert.Equal(11, result.Warnings.Count);

        // Kept: the address rule on its family's layers only, and each child rule for the program itself.
        Assert.Equal(new[] { "a0000009", "a000000a", "a000000b", "a000000c" },
            result.Filters.Select(f => f.RuleId.ToString()[..8]).Distinct().Order());
        // The single-address rule gives 2 filters, V4 only in both directions. The cmd.exe and
        // tool.exe child rules keep 4 each for the program itself, two families times two
        // directions. The launcher keeps 4 for itself plus 4 for each of the first 64 children.
        Assert.Equal(2 + 4 + 4 + 4 + 64 * 4, result.Filters.Count);
        // The explicit address wins over the Internet class, so those filters hold only the one
        // address.
        Assert.All(result.Filters.Where(f => f.RuleId.ToString().StartsWith("a0000009")),
            f => Assert.Equal("192.168.1.5-192.168.1.5", Ranges(f)));

        // With no tree, the child rule for tool.exe warns that the process list is unavailable
        // instead of failing.
        var withoutTree = WfpRuleCompiler.Compile(snapshot, Local, Now, tree: null);
        Assert.Contains("the process list is not available", string.Join(" | ", withoutTree.Warnings.Where(w => w.Contains("a000000b"))));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NetworkRanges_cover_each_family_once(bool v6)
    {
        // Joined and sorted, the LAN and Internet ranges start at zero, end at the family maximum
        // and meet without gaps or overlap, so each address falls in exactly one list.
        var all = NetworkRanges.Lan(v6).Concat(NetworkRanges.Internet(v6)).OrderBy(r => r.From).ToList();
        Assert.All(all, r => Assert.Equal(v6, r.IsV6));
        Assert.Equal(UInt128.Zero, all[0].From);
        Assert.Equal(v6 ? UInt128.MaxValue : uint.MaxValue, all[^1].To);
        for (int i = 1; i < all.Count; i++)
            Assert.Equal(all[i - 1].To + 1, all[i].From);

        bool IsLan(string address) => NetworkRanges.Lan(v6).Any(r => r.Contains(IPAddress.Parse(address)));
        if (v6)
            Assert.Equal([true, true, true, false, false], new[] { "::1", "fe80::1", "ff02::1", "ff05::1", "2001:db8::1" }.Select(IsLan));
        else
            Assert.Equal([true, true, true, false, false], new[] { "127.0.0.1", "172.31.0.1", "224.0.0.251", "172.32.0.1", "8.8.8.8" }.Select(IsLan));
    }

    [Fact]
    public void ServiceSid_describes_the_service_sid_for_the_user_condition()
    {
        // Sddl returns a fixed string for a given service name, and IsValidName rejects a name
        // containing '/'.
        Assert.Equal("D:(A;;CC;;;S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464)", ServiceSid.Sddl("TrustedInstaller"));
        Assert.True(ServiceSid.IsValidName("Dnscache"));
        Assert.False(ServiceSid.IsValidName("a/b"));
    }
}
