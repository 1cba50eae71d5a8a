/*
 * Drives the filtering-platform enforcement backend against an in-memory engine. A compiled
 * snapshot holds one blocking rule for this test process and one for a program that does not
 * exist. It is applied, inspected through a separate engine session, exercised by classifying
 * simulated connections and then undone. The backend opens its sessions through the supplied
 * factory, and its administrator check and persistence flag are injected, so refusal and
 * persistent filters can be tested without real rights.
 */
using System.Net;
using CalvoVan.Policy;
using CalvoVan.Stubs.Wfp;
using CalvoVan.Wfp;

namespace CalvoVan.Tests.Wfp;

public class WfpEnforcementBackendTests
{
    /// <summary>
    /// Reports no child programs, so compiled filters cover only the named application.
    /// </summary>
    private sealed class NoChildren : IProcessTree
    {
        public IReadOnlyList<string> DescendantImages(string applicationPath) => [];
    }

    // A program that exists on this computer, and one that does not.
    private static readonly AppIdentity App = AppIdentity.FromPath(Environment.ProcessPath!);
    private static readonly AppIdentity Missing = AppIdentity.FromPath("/nonexistent/calvovan/missing.exe");

    /// <summary>
    /// The rule for App blocks outbound TCP to port 443 only. The rule for Missing blocks all of
    /// its outbound traffic and is expected to be skipped with a warning, because its file cannot
    /// be found.
    /// </summary>
    private static PolicySnapshot Snapshot(DefaultPolicyMode mode = DefaultPolicyMode.AllowAll) => PolicySnapshot.Compile(new PolicyBundle
    {
        DefaultMode = mode,
        Apps = [App, Missing],
        Rules =
        [
            new FirewallRule { RuleId = Guid.NewGuid(), Action = FirewallAction.Block, AppId = App.AppId, Direction = FlowDirection.Outbound, Protocol = NetProtocol.Tcp, RemotePorts = new PortRange(443, 443) },
            new FirewallRule { RuleId = Guid.NewGuid(), Action = FirewallAction.Block, AppId = Missing.AppId, Direction = FlowDirection.Outbound },
        ],
    });

    [Fact]
    public async Task Backend_applies_lists_reports_blocks_and_undoes_through_the_session()
    {
        var engine = new InMemoryWfpEngine();
        using var backend = new WfpEnforcementBackend(persistent: false, isAdministrator: () => true, sessionFactory: engine.Open)
        {
            ProcessTree = new NoChildren(),
        };
        var blocked = new List<BlockedConnection>();
        backend.Blocked += blocked.Add;

        var applied = await backend.ApplyAsync(Snapshot());

        Assert.True(applied.Applied, applied.Error);
        // The kept rule yields two filters; a fresh session lists both as blocking and
        // non-persistent.
        Assert.Equal(2, applied.RulesApplied);
        Assert.Contains(applied.Warnings, w => w.StartsWith("Skipped: ") && w.Contains("missing.exe") && w.Contains("not found"));
        using (var look = engine.Open(false))
        {
            var filters = look.ListFilters();
            Assert.Equal(2, filters.Count);
            Assert.All(filters, f => Assert.True(f.IsBlock && !f.IsPersistent));
        }

        // Classify returns true when the connection is let through. Port 80 passes, while port 443
        // over IPv6 loopback is dropped and raises exactly one Blocked event, so the rule also
        // covers the IPv6 family.
        Assert.True(engine.Classify(App.NormalizedPath, IPAddress.Loopback, 80, 6, inbound: false));
        Assert.False(engine.Classify(App.NormalizedPath, IPAddress.IPv6Loopback, 443, 6, inbound: false));
        var drop = Assert.Single(blocked);
        Assert.Equal(443, drop.RemotePort);
        Assert.Equal(FlowDirection.Outbound, drop.Direction);
        Assert.StartsWith($"CalvoVan: Block outgoing {App.FileName} [", drop.FilterName);
        Assert.Null(backend.EventsWarning);

        // Undo removes the filters through the session factory; afterwards port 443 passes and no
        // further Blocked event is raised.
        var undone = await backend.UndoAsync();

        Assert.True(undone.Applied, undone.Error);
        using var after = engine.Open(false);
        Assert.Empty(after.ListFilters());
        Assert.True(engine.Classify(App.NormalizedPath, IPAddress.Loopback, 443, 6, inbound: false));
        Assert.Single(blocked);
    }

    [Fact]
    public async Task Persistent_backend_writes_filters_that_outlive_its_session()
    {
        var engine = new InMemoryWfpEngine();
        using var backend = new WfpEnforcementBackend(persistent: true, isAdministrator: () => true, sessionFactory: engine.Open)
        {
            ProcessTree = new NoChildren(),
        };

        // With persistent set, every written filter is marked persistent and is still listed from
        // a separate session.
        var applied = await backend.ApplyAsync(Snapshot());

        Assert.True(applied.Applied, applied.Error);
        using var look = engine.Open(false);
        Assert.All(look.ListFilters(), f => Assert.True(f.IsPersistent));
        Assert.Equal(2, look.ListFilters().Count);
    }

    [Fact]
    public async Task Backend_refuses_without_administrator_rights_or_for_a_block_all_default()
    {
        var engine = new InMemoryWfpEngine();
        using var user = new WfpEnforcementBackend(isAdministrator: () => false, sessionFactory: engine.Open) { ProcessTree = new NoChildren() };
        using var admin = new WfpEnforcementBackend(isAdministrator: () => true, sessionFactory: engine.Open) { ProcessTree = new NoChildren() };

        // Without administrator rights both apply and undo are refused, yet the apply result still
        // carries a preview of the filters. A block-all default is refused even for an
        // administrator, and no filter is written in any of these cases.
        var apply = await user.ApplyAsync(Snapshot());
        var undo = await user.UndoAsync();
        var blockAll = await admin.ApplyAsync(Snapshot(DefaultPolicyMode.BlockAll));

        Assert.All(new[] { apply, undo, blockAll }, r => Assert.False(r.Applied));
        Assert.Contains("Administrator rights", apply.Error);
        Assert.Contains("Administrator rights", undo.Error);
        Assert.Contains("network driver", blockAll.Error);
        Assert.Contains("BLOCK ConnectV4", apply.Preview);
        using var look = engine.Open(false);
        Assert.Empty(look.ListFilters());
    }
}
