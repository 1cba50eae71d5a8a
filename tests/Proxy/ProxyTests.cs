/*
 * Checks the proxy's bandwidth sharing and its choice of routing interface. ShapingRegistry splits
 * a link by priority weight under per-app caps and hands out limiters whose reservations pace
 * traffic. BandwidthAllocator divides a capacity among requests. PolicyRoutingTargetResolver
 * combines the redirected connection, the snapshot's routing rules, the adapter states and an
 * interface-index lookup to choose an interface.
 */
using System.Net;
using System.Net.Sockets;
using CalvoVan.Core.Enums;
using CalvoVan.Policy;
using CalvoVan.Proxy;

namespace CalvoVan.Tests.Proxy;

public class ProxyTests
{
    [Fact]
    public void Shaping_SharesTheLinkByPriorityAndCaps()
    {
        var registry = new ShapingRegistry();
        registry.SetLinkCapacity(12_000_000, 12_000_000);
        registry.SetPolicy("game.exe", 0, 0, Priority.High);
        registry.SetPolicy("sync.exe", 1_000_000, 0, Priority.Low);
        var (gameUp, _) = registry.Acquire("game.exe");
        registry.Acquire("browser.exe");
        registry.Acquire("sync.exe");

        // upload: sync is capped at 1 Mbit/s; game (High) and browser (Standard) share the other 11 as 4:2
        Assert.Equal(1_000_000UL, registry.EffectiveRate("sync.exe").Up);
        // 12,000,000 minus the 1,000,000 cap leaves 11,000,000; 4/6 of that is about 7,333,333 and
        // 2/6 is about 3,666,667, which gives these ranges.
        Assert.InRange(registry.EffectiveRate("game.exe").Up, 7_330_000UL, 7_340_000UL);
        Assert.InRange(registry.EffectiveRate("browser.exe").Up, 3_660_000UL, 3_670_000UL);
        // download has no caps: 4:2:1
        Assert.InRange(registry.EffectiveRate("sync.exe").Down, 1_714_000UL, 1_715_000UL);

        // the limiter holds the game to its share: a second's worth of its rate waits about a second
        Assert.InRange(gameUp.Reserve((long)gameUp.BytesPerSecond).TotalSeconds, 0.8, 1.01);

        registry.Release("browser.exe");
        registry.Release("sync.exe");
        // With the other two released, the game alone gets all 12,000,000, while sync still
        // reports its 1,000,000 cap.
        Assert.Equal(12_000_000UL, registry.EffectiveRate("game.exe").Up);
        Assert.Equal(1_000_000UL, registry.EffectiveRate("sync.exe").Up);
    }

    [Fact]
    public void Allocator_ScalesMinimumsAndNeverExceedsCapacity()
    {
        var (a, b, c) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The two 900 values together ask for 1800 of a 1000 capacity, and both come out at 500
        // regardless of priority; the all-zero request gets nothing.
        var rates = BandwidthAllocator.Allocate(1000, [
            new AllocationRequest(a, Priority.Low, 2000, 900, 0),
            new AllocationRequest(b, Priority.High, 2000, 900, 0),
            new AllocationRequest(c, Priority.Standard, 0, 0, 0)]);
        Assert.Equal(500UL, rates[a]);
        Assert.Equal(500UL, rates[b]);
        Assert.Equal(0UL, rates[c]);

        // The High request gets its full 300 and the Low one takes the remaining 700, so the total
        // stays at 1000.
        rates = BandwidthAllocator.Allocate(1000, [new AllocationRequest(a, Priority.High, 300, 0, 0), new AllocationRequest(b, Priority.Low, 5000, 0, 0)]);
        Assert.Equal((300UL, 700UL), (rates[a], rates[b]));
    }

    /// <summary>
    /// Only curl has a routing rule, so wget gets no target; a disabled rule or an IPv6 destination
    /// also gives no target in these cases.
    /// </summary>
    [Theory]
    [InlineData("/usr/bin/curl", "10.1.2.3", true, 7)]
    [InlineData("/usr/bin/wget", "10.1.2.3", true, null)]
    [InlineData("/usr/bin/curl", "10.1.2.3", false, null)]
    [InlineData("/usr/bin/curl", "fd00::5", true, null)]
    public async Task RoutingResolver_PicksTheAdaptersInterface(string app, string destination, bool enabled, int? index)
    {
        var curl = AppIdentity.FromPath("/usr/bin/curl");
        var snapshot = PolicySnapshot.Compile(new PolicyBundle
        {
            Apps = [curl],
            Routing = [new RoutingRule { RuleId = Guid.NewGuid(), AppId = curl.AppId, Enabled = enabled, Adapters = ["wg0", "eth1"] }],
        });
        IReadOnlyList<AdapterState> adapters =
        [
            new("wg0", "wg0", NetworkInterfaceKind.Vpn, false, true, true),
            new("eth1", "eth1", NetworkInterfaceKind.Ethernet, true, true, false),
        ];
        // The index lookup knows only eth1, so an expected 7 can only mean that eth1 was chosen.
        var resolver = new PolicyRoutingTargetResolver(
            (_, _) => ValueTask.FromResult<RedirectedConnectionContext?>(new(app, new IPEndPoint(IPAddress.Parse(destination), 443))),
            () => snapshot,
            _ => ValueTask.FromResult(adapters),
            (id, _) => id == "eth1" ? 7 : null);
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);

        var target = await resolver.ResolveAsync(socket, CancellationToken.None);

        // A null target compares equal to a null expected index, which covers every case where no
        // interface is chosen.
        Assert.Equal(index, target?.InterfaceIndex);
        if (target is not null) Assert.Equal("/usr/bin/curl", target.AppKey);
    }
}
