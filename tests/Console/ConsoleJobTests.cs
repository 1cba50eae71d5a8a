/*
 * Drives the console's view models against FeedServer, an HttpListener on loopback that serves
 * fixed JSON for the topology, timeline, alerts, incidents and audit endpoints. The tests cover
 * connect failures (non-loopback HTTP, nothing listening, wrong API key), a server that
 * disappears, network map drawing, filtering and path lists, and investigate search with
 * related-event windows. T0 and T1 are two minutes apart and fall inside the last 24 hours, which
 * the default search covers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalvoVan.Console.ViewModels;

namespace CalvoVan.Tests.Console;

public class ConsoleJobTests
{
    /// <summary>
    /// Computed once when the class loads and written in round-trip ISO format. T1 is two minutes
    /// after T0.
    /// </summary>
    private static readonly string T0 = DateTimeOffset.UtcNow.AddMinutes(-10).ToString("O");
    private static readonly string T1 = DateTimeOffset.UtcNow.AddMinutes(-8).ToString("O");

    private static readonly Dictionary<string, string> Feeds = new()
    {
        ["/api/v1/topology"] = $$"""
            {"nodes":[{"id":"pc1","label":"alpha","online":true,"open_incidents":0},{"id":"pc2","label":"beta","online":false,"open_incidents":1}],
             "edges":[{"nodeId":"pc1","destination":"10.0.0.5","group":"10.0.0.0/24","flows":3,"port":443,"process":"firefox","lastSeenUtc":"{{T0}}"},
                      {"nodeId":"pc1","destination":"10.0.1.7","group":"10.0.1.0/24","flows":1,"port":22,"process":"ssh","lastSeenUtc":"{{T0}}"},
                      {"nodeId":"pc2","destination":"10.0.0.9","group":"10.0.0.0/24","flows":2,"port":80,"process":"curl","lastSeenUtc":"{{T0}}"}]}
            """,
        ["/api/v1/timeline"] = $$"""[{"timestampUtc":"{{T0}}","type":"enrolled","nodeId":"pc1","description":"agent enrolled"},{"timestampUtc":"{{T1}}","type":"command_finished","nodeId":"pc1","description":"ping showed packet loss"}]""",
        ["/api/v1/security/alerts"] = $$"""[{"alertId":"{{Guid.NewGuid()}}","type":"tamper_event","severity":"high","nodeId":"pc1","destination":"-","description":"packet loss spike","detectedAtUtc":"{{T1}}"}]""",
        ["/api/v1/incidents"] = $$"""[{"incidentId":"{{Guid.NewGuid()}}","title":"Upload stalls","severity":"critical","status":"Open","startedAtUtc":"{{T0}}","affectedNodes":["pc2"]}]""",
        ["/api/v1/audit"] = $$"""[{"timestampUtc":"{{T1}}","action":"policy_pushed","actor":"operator","details":"policy v2 to pc1"}]""",
    };

    [Fact]
    public async Task J9_Connect_ReportsBadAddressUnreachableAndRefusedKey_LoadsFeeds_AndClearsMapWhenLost()
    {
        var main = new MainViewModel { ServerAddress = "http://192.0.2.10:8080" };
        await main.ConnectCommand.ExecuteAsync(null); // plain HTTP off loopback: refused before sending anything
        Assert.False(main.IsConnected);
        Assert.Contains("HTTP", main.StatusText);

        // The port comes from a probe listener that is already stopped, so nothing is listening
        // there.
        main.ServerAddress = $"http://127.0.0.1:{FreePort()}/";
        await main.ConnectCommand.ExecuteAsync(null);
        Assert.False(main.IsConnected);
        Assert.StartsWith("The server is not reachable:", main.StatusText);

        using var server = new FeedServer("secret");
        main.ServerAddress = server.Address;
        main.ApiKey = "wrong";
        await main.ConnectCommand.ExecuteAsync(null);
        Assert.False(main.IsConnected);
        Assert.Contains("401", main.StatusText);

        main.ApiKey = "secret";
        await main.ConnectCommand.ExecuteAsync(null);
        Assert.True(main.IsConnected, main.StatusText);
        // The counts match the array lengths of the timeline, alerts, incidents and audit feeds.
        Assert.Equal((2, 1, 1, 1), (main.Timeline.Count, main.SecurityAlerts.Count, main.Incidents.Count, main.AuditLog.Count));
        await main.Map.RefreshCommand.ExecuteAsync(null);
        Assert.NotEmpty(main.Map.Dots);

        // Closing the listener ends the serving loop, so the next refresh fails.
        server.Dispose(); // the server goes away: the next request finds it lost and the map is cleared
        await main.Map.RefreshCommand.ExecuteAsync(null);
        Assert.False(main.IsConnected);
        Assert.Empty(main.Map.Dots);
        Assert.StartsWith("The map could not be loaded:", main.Map.StatusText);
    }

    [Fact]
    public async Task J10_Map_LoadsDrawsFiltersAndListsSelectedPaths()
    {
        using var server = new FeedServer(null);
        var main = new MainViewModel { ServerAddress = server.Address };
        await main.ConnectCommand.ExecuteAsync(null);
        NetworkMapViewModel map = main.Map;
        await map.RefreshCommand.ExecuteAsync(null);

        // One dot per node, one per destination group, and one stroke per edge.
        Assert.Equal(2, map.Dots.Count(d => d.IsNode));
        Assert.Equal(2, map.Dots.Count(d => !d.IsNode));
        Assert.Equal(3, map.Strokes.Count);
        Assert.StartsWith("2 node(s), 2 destination group(s), 3 path(s).", map.StatusText);
        Assert.Contains(map.Dots, d => d.Tip == "beta — 1 open incident(s)");

        // "fire" matches only the firefox edge. "beta" matches pc2's label, which has one edge.
        map.FilterText = "fire"; // process name
        Assert.Single(map.Strokes);
        map.FilterText = "beta"; // node label
        Assert.Single(map.Strokes);
        map.FilterText = "";

        map.SelectedDot = map.Dots.Single(d => d.Id == "n:pc1");
        Assert.Equal(["firefox", "ssh"], map.Paths.Select(p => p.Process));
        map.SelectedDot = map.Dots.Single(d => d.Id == "g:10.0.0.0/24");
        Assert.Equal(["firefox", "curl"], map.Paths.Select(p => p.Process));
    }

    [Fact]
    public async Task J11_Investigate_SearchesAllFeedsAndShowsEventsAroundSelection()
    {
        using var server = new FeedServer(null);
        var main = new MainViewModel { ServerAddress = server.Address };
        await main.ConnectCommand.ExecuteAsync(null);
        InvestigateViewModel inv = main.Investigate;

        inv.SearchCommand.Execute(null);
        // With no query or filters, every event from the five feeds is found.
        Assert.Equal(5, inv.Results.Count); // every feed, last 24 hours
        Assert.Equal("5 result(s) of 5 known event(s).", inv.StatusText);

        // The quoted phrase matches the timeline's "ping showed packet loss" and the alert's
        // "packet loss spike".
        inv.QueryText = "\"packet loss\"";
        inv.SearchCommand.Execute(null);
        Assert.Equal(["alert", "timeline"], inv.Results.Select(r => r.Source).Order());

        inv.SelectedSeverity = inv.SeverityOptions.Single(c => c.Key == "high");
        inv.SearchCommand.Execute(null);
        Assert.Equal("alert", Assert.Single(inv.Results).Source);

        // The alert is at T1. Five minutes around it cover the T0 and T1 events, which leaves the
        // two timeline events, the incident and the audit entry.
        inv.SelectedResult = inv.Results[0]; // 5 minutes around it: every other event
        Assert.Equal(4, inv.Related.Count);
        Assert.Contains("4 related event(s) within the window:", inv.DetailText);
        // With one minute, only the T1 events remain: the command_finished timeline entry and the
        // audit entry.
        inv.SelectedWindow = inv.WindowOptions[0]; // 1 minute: only what happened at the same moment
        Assert.Equal(["audit", "timeline"], inv.Related.Select(r => r.Source).Order());
        // The audit entry has no nodeId, so only the pc1 timeline event shares the alert's node.
        inv.SameNodeOnly = true;
        Assert.Equal("timeline", Assert.Single(inv.Related).Source);

        inv.QueryText = "";
        inv.SelectedSource = inv.SourceOptions.Single(c => c.Key == "incident");
        // The first severity option lifts the high filter, so the critical incident can be found
        // again.
        inv.SelectedSeverity = inv.SeverityOptions[0];
        inv.SearchCommand.Execute(null);
        Assert.Equal("Upload stalls", Assert.Single(inv.Results).Kind);
        // Clear resets the query and filters, which shows all five events again and empties
        // Related.
        inv.ClearCommand.Execute(null);
        Assert.Equal(5, inv.Results.Count);
        Assert.Empty(inv.Related);
    }

    /// <summary>
    /// Binds to port 0 to learn a free port, then releases it when the probe is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Serves <see cref="Feeds"/> on loopback, refusing a wrong X-Api-Key with 401.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FeedServer(string? key)
        {
            Address = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // Handles requests one at a time. GetContextAsync throws once the listener is closed,
            // and returning then ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // A null key lets every request through.
                    bool allowed = key is null || context.Request.Headers[MainViewModel.ApiKeyHeader] == key;
                    bool found = Feeds.TryGetValue(context.Request.Url!.AbsolutePath, out string? body);
                    // A wrong key gives 401 even for an unknown path. A known path with a good key
                    // gives 200, and anything else 404.
                    context.Response.StatusCode = !allowed ? 401 : found ? 200 : 404;
                    context.Response.ContentType = "application/json";
                    // Refused and unknown requests get an empty JSON object as their body.
                    byte[] bytes = Encoding.UTF8.GetBytes(allowed && found ? body! : "{}");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Address { get; }

        public void Dispose() => _listener.Close();
    }
}
