/*
 * Runs the storage repositories against a real database file in a fresh temporary folder for each
 * test instance. Heartbeat payloads are queued and acknowledged. Flows are stored, closed, counted
 * and read by window, then passed to the history analysis. DNS events and traffic samples are
 * stored and then erased by cutoff and in full. The constructor only builds the database object;
 * each test calls an InitializeAsync before use, and Dispose deletes the whole folder afterwards.
 */
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Storage.Analysis;
using CalvoVan.Storage.Database;
using CalvoVan.Storage.Repositories;

namespace CalvoVan.Tests.Storage;

public class StorageJobTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder and
    /// database file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("calvovan-storage-").FullName;
    private readonly LocalDatabase _database;

    /// <summary>
    /// The file sits in a subfolder that does not exist yet; the heartbeat test checks that
    /// initialising creates it together with the file.
    /// </summary>
    public StorageJobTests() => _database = new LocalDatabase(Path.Combine(_folder, "nested", "agent.db"));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Only process, remote address, times and bytes sent vary. Every flow receives 10 bytes, and
    /// the byte totals in the diff assertion rely on that.
    /// </summary>
    private static Flow NewFlow(string process, string remote, DateTimeOffset start, DateTimeOffset? end, long sent) => new()
    {
        FlowId = Guid.NewGuid(), NodeId = Guid.Empty, StartedAtUtc = start, EndedAtUtc = end, Direction = Direction.Outbound,
        LocalIp = "127.0.0.1", LocalPort = 40000, RemoteIp = remote, RemotePort = 443, Transport = TransportProtocol.Udp,
        ProcessName = process, BytesSent = sent, BytesReceived = 10, State = FlowState.Active,
    };

    [Fact]
    public async Task HeartbeatBuffer_EnqueuesListsPendingAndAcknowledges()
    {
        var buffer = new HeartbeatBufferRepository(_database);
        await buffer.InitializeAsync();
        Assert.True(File.Exists(Path.Combine(_folder, "nested", "agent.db")));
        // Enqueue returns a sequence value that later serves as the acknowledgement key, and
        // pending payloads come back in the order they were added.
        var first = (await buffer.EnqueueAsync("{\"n\":1}")).Value;
        var second = (await buffer.EnqueueAsync("{\"n\":2}")).Value;
        Assert.Equal(["{\"n\":1}", "{\"n\":2}"], (await buffer.GetPendingAsync()).Value.Select(h => h.Payload));

        Assert.True((await buffer.AcknowledgeAsync(first)).IsSuccess);
        Assert.Equal([second], (await buffer.GetPendingAsync()).Value.Select(h => h.Sequence));
        // A database pointed at a folder instead of a file makes Enqueue report failure rather
        // than throw.
        Assert.False((await new HeartbeatBufferRepository(new LocalDatabase(_folder)).EnqueueAsync("x")).IsSuccess);
    }

    [Fact]
    public async Task FlowHistory_StoresReadsClosesCountsAndAnalysesAWindow()
    {
        await _database.InitializeAsync();
        var flows = new FlowHistoryRepository(_database);
        var browser = NewFlow("chrome", "127.0.0.2", T0, T0.AddMinutes(30), 100);
        var updater = NewFlow("updater", "127.0.0.3", T0.AddMinutes(40), null, 5);
        var late = NewFlow("chrome", "127.0.0.4", T0.AddHours(2), T0.AddHours(3), 900);
        foreach (var flow in new[] { browser, updater, late })
            Assert.True((await flows.AddAsync(flow)).IsSuccess);

        // Closing the open updater flow sets its end time and state. Recent flows come newest
        // start first, so the flow starting two hours after T0 is first.
        Assert.True((await flows.CloseAsync(updater.FlowId, T0.AddMinutes(50), FlowState.Reset)).IsSuccess);
        var recent = (await flows.GetRecentAsync(10)).Value;
        Assert.Equal(late.FlowId, recent[0].FlowId);
        var closed = recent.Single(f => f.FlowId == updater.FlowId);
        Assert.Equal((FlowState.Reset, T0.AddMinutes(50), TransportProtocol.Udp), (closed.State, closed.EndedAtUtc!.Value, closed.Transport));
        // Counting from one minute after T0 gives 2, matching the two flows that start after that
        // instant.
        Assert.Equal(2, (await flows.CountAsync(T0.AddMinutes(1))).Value);

        var firstHour = (await flows.GetBetweenAsync(T0, T0.AddHours(1))).Value;
        // The first hour returns the flows starting at T0 and at +40 minutes, in start order; the
        // flow starting at +2 hours is left out.
        Assert.Equal([browser.FlowId, updater.FlowId], firstHour.Select(f => f.FlowId));

        // At +45 minutes the browser flow has ended (+30 minutes) and the updater runs until +50,
        // so one active flow and one app remain.
        var snapshot = HistoryAnalysis.Snapshot(firstHour, T0.AddMinutes(45));
        Assert.Equal((1, "updater"), (snapshot.ActiveFlows, snapshot.Apps.Single().App));
        // A 40-minute span in 20-minute steps yields three frames, one more than the span divided
        // by the step.
        Assert.Equal(3, HistoryAnalysis.Frames(firstHour, T0, T0.AddMinutes(40), TimeSpan.FromMinutes(20)).Count());
        var secondPeriod = (await flows.GetBetweenAsync(T0.AddHours(1.5), T0.AddHours(4))).Value;
        var diff = HistoryAnalysis.Diff(firstHour, secondPeriod);
        Assert.Equal(["updater"], diff.AppsRemoved);
        Assert.Equal("127.0.0.4", diff.NewDestinations.Single().Destination);
        var change = diff.AppChanges.Single();
        Assert.Equal(("chrome", 110L, 910L), (change.App, change.BytesBefore, change.BytesAfter));
        Assert.True(change.Change > 7);
    }

    [Fact]
    public async Task DnsAndTrafficAreStoredThenErasedByWindowAndWhole()
    {
        await _database.InitializeAsync();
        var flows = new FlowHistoryRepository(_database);
        var dns = new DnsEventRepository(_database);
        var traffic = new TrafficHistoryRepository(_database);
        await flows.AddAsync(NewFlow("a", "127.0.0.2", T0, T0.AddMinutes(1), 1));
        await flows.AddAsync(NewFlow("b", "127.0.0.3", T0.AddHours(1), null, 1));
        foreach (var at in new[] { T0, T0.AddHours(1) })
        {
            Assert.True((await dns.AddAsync(new DnsEvent { EventId = Guid.NewGuid(), NodeId = Guid.Empty, TimestampUtc = at, QueryName = "localhost", RecordType = "A", ResponseAddresses = ["127.0.0.1"] })).IsSuccess);
            Assert.True((await traffic.UpsertAsync("chrome", at, 1000, 50)).IsSuccess);
        }
        // A second upsert for the same app and instant replaces the earlier sample, so reading
        // from T0 returns two samples in time order, the T0 one now at 2000.
        Assert.True((await traffic.UpsertAsync("chrome", T0, 2000, 60)).IsSuccess);
        var samples = (await traffic.GetAsync("chrome", T0)).Value;
        Assert.Equal([2000d, 1000d], samples.Select(s => s.ReceivedBytesPerSecond));

        var eraser = new HistoryEraser(_database);
        // A cutoff of +30 minutes removes one record in each of the three categories, the ones at
        // T0. Passing null then erases the remaining three and leaves no flows.
        var window = (await eraser.EraseAsync(T0.AddMinutes(30))).Value;
        Assert.Equal(new EraseResult(1, 1, 1), window);
        Assert.Equal(3, (await eraser.EraseAsync(null)).Value.Total);
        Assert.Equal(0, (await flows.CountAsync()).Value);
    }
}
