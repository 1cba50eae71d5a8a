/*
 * Unit tests for the core library: a topology builder whose capped, time-limited edge list feeds a
 * graph and a layout, a search over investigation items, parsing of server addresses, and
 * validation of a server certificate against one given authority. They also cover the name filter
 * and the incident-transition rules. Each test builds its inputs in memory and checks exact
 * outputs, so the expected numbers come from tracing those inputs.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalvoVan.Core.Filtering;
using CalvoVan.Core.Models;
using CalvoVan.Core.Topology;

namespace CalvoVan.Tests.Core;

public class CoreJobTests
{
    /// <summary>
    /// Fixed clock passed to every time-dependent call, so edge expiry and time-window searches
    /// give the same result on each run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TopologyBuilder_AggregatesGroupsExpiresAndCapsThenLayoutDrawsIt()
    {
        var builder = new TopologyBuilder(maxEdges: 3, ttl: TimeSpan.FromMinutes(10));
        builder.Add("a", "10.0.0.5", 443, "chrome", Now);
        builder.Add("a", "10.0.0.5", 443, null, Now);
        builder.Add("a", "10.0.0.9", 80, "curl", Now);
        // This edge is twenty minutes old, so it is already past the ten-minute lifetime when the
        // next add arrives.
        builder.Add("b", "2001:db8:1:2::1", 53, "dns", Now.AddMinutes(-20));
        builder.Add("b", "192.0.2.1", 22, "ssh", Now); // full: the stale edge is pruned to make room
        builder.Add("b", "192.0.2.2", 22, "ssh", Now); // still full: dropped

        var edges = builder.Edges(Now);
        Assert.Equal(3, edges.Count);
        Assert.Equal(("10.0.0.5", 2, "chrome", "10.0.0.0/24"), (edges[0].Destination, edges[0].Flows, edges[0].Process, edges[0].Group));
        Assert.Equal("2001:db8:1::/48", TopologyBuilder.GroupOf("2001:db8:1:2::1"));

        var graph = new TopologyGraph([new("a", "alpha", true, 0), new("b", "beta", false, 2)], edges);
        var layout = TopologyLayout.Compute(graph, 800, 600);
        Assert.Equal(2, layout.Points.Count(p => p.Kind == "node"));
        Assert.Contains(layout.Points, p => p.Id == "g:10.0.0.0/24" && p.Label == "10.0.0.0/24 (2)" && p.Weight == 3);
        Assert.Equal(2, layout.Lines.Count);
        Assert.All(layout.Points, p => Assert.InRange(p.X, 0, 800));
    }

    [Fact]
    public void Investigator_SearchesRelatesAndSummarizes()
    {
        // Four items spread across sources, nodes and times. The first (high severity, node n1) is
        // the anchor for the Around and Summarize checks.
        InvestigationItem[] items =
        [
            new(Now, "alerts", "tamper", "n1", "high", "Settings file changed"),
            new(Now.AddMinutes(-2), "timeline", "policy", "n1", "info", "Policy acknowledged with 3 rules"),
            new(Now.AddMinutes(1), "audit", "login", "n2", "info", "admin signed in"),
            new(Now.AddHours(-3), "timeline", "enrolled", "n1", "info", "Agent enrolled"),
        ];
        // A quoted phrase stays one term, while the bare word beside it becomes a term of its own.
        Assert.Equal(["policy acknowledged", "x"], Investigator.Terms("\"policy acknowledged\" x"));
        Assert.Single(Investigator.Search(items, new InvestigationQuery { Text = "\"policy acknowledged\"" }));
        // Only the high-severity alert passes a warning minimum; the info items fall below it.
        Assert.Single(Investigator.Search(items, new InvestigationQuery { MinSeverity = "warning" }));
        // N1 must find both n1 timeline items, so the node match here ignores case.
        Assert.Equal(2, Investigator.Search(items, new InvestigationQuery { Source = "timeline", NodeId = "N1" }).Count);
        // The enrolment three hours back is the only item left out by a one-hour lower bound.
        Assert.Equal(3, Investigator.Search(items, new InvestigationQuery { FromUtc = Now.AddHours(-1) }).Count);

        // Within five minutes of the alert and on the same node, only the policy item qualifies:
        // the login is on n2 and the enrolment is hours away.
        var around = Investigator.Around(items, items[0], TimeSpan.FromMinutes(5), sameNodeOnly: true);
        Assert.Equal([items[1]], around);
        var summary = Investigator.Summarize(items[0], around);
        Assert.Contains("1 related event(s)", summary);
        // The related item is two minutes before the anchor, shown as a signed offset of -120
        // seconds.
        Assert.Contains("-120s", summary);
    }

    [Fact]
    public void ServerAddresses_AreParsedAndBadOnesRefused()
    {
        // Expected normalisation: whitespace is trimmed, and a bare host gets wss, port 5443 and
        // the /telemetry path. An https address becomes wss with no explicit port.
        Assert.Equal("wss://agents.example:5443/telemetry", ServerAddress.Parse(" agents.example ").ToString());
        Assert.Equal("wss://agents.example/telemetry", ServerAddress.Parse("https://agents.example").ToString());
        // The console connection keeps only scheme, host and port, so the /x path is dropped.
        // Plain http is refused for agents.example but accepted for 127.0.0.1.
        Assert.Equal("https://agents.example:9000/", ConsoleServerConnection.Parse("agents.example:9000").ToString());
        Assert.Equal("http://127.0.0.1:5080/", ConsoleServerConnection.Parse("http://127.0.0.1:5080/x").ToString());
        Assert.Throws<ArgumentException>(() => ConsoleServerConnection.Parse("http://agents.example"));
        Assert.Throws<ArgumentException>(() => ServerAddress.Parse("ftp://agents.example"));
        // User info in the address is refused, as is a non-web scheme such as ftp.
        Assert.Throws<ArgumentException>(() => ServerAddress.Parse("https://user@agents.example"));
    }

    [Fact]
    public void ServerCertificate_IsValidatedAgainstTheGivenAuthorityOnly()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
        // Basic constraints mark this certificate as a CA, so it can sign the server certificate
        // below.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        using var authority = ConsoleServerConnection.ReadAuthority(ca.ExportCertificatePem());

        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256);
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // The server certificate is signed by the test CA. The stranger has the same subject and
        // key but is self-signed, so only its chain differs.
        using var server = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), [1, 2, 3]);
        using var stranger = serverRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));

        // Reported chain errors are expected to be overridden when the chain leads to the given
        // authority. A name mismatch still fails, even for the properly signed certificate.
        Assert.True(ConsoleServerConnection.Validate(server, authority, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(ConsoleServerConnection.Validate(stranger, authority, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(ConsoleServerConnection.Validate(server, authority, SslPolicyErrors.RemoteCertificateNameMismatch));
        // A leaf certificate without CA basic constraints is refused as an authority.
        Assert.Throws<CryptographicException>(() => ConsoleServerConnection.ReadAuthority(server.ExportCertificatePem()));
    }

    [Fact]
    public void NameFilterAndIncidentMoves_FollowTheirRules()
    {
        // Terms may be separated by commas or spaces. A term with a leading minus excludes: the
        // path contains apps, but chrome vetoes the match.
        Assert.True(NameFilter.Matches("chrome.exe", null, "chrome, firefox"));
        Assert.False(NameFilter.Matches("chrome.exe", @"C:\Apps\chrome.exe", "apps -chrome"));
        // With neither a name nor a path there is nothing to match, so the result is false.
        Assert.False(NameFilter.Matches(null, null, "x"));
        // Moves such as Detected to Open and Resolved to Archived are allowed. Jumping from
        // Detected straight to Archived is refused, and so is leaving Archived.
        Assert.True(ConsoleInteractionRules.CanMoveIncident("Detected", "Open"));
        Assert.True(ConsoleInteractionRules.CanMoveIncident("Resolved", "Archived"));
        Assert.False(ConsoleInteractionRules.CanMoveIncident("Detected", "Archived"));
        Assert.False(ConsoleInteractionRules.CanMoveIncident("Archived", "Open"));
    }
}
