/*
 * Issues a licence with a key pair generated at run time and checks it three times: now, seven
 * days after it ends, and against another key. It then validates a session with and without a
 * directory lookup, and evaluates one block policy against a sample flow. Last, it stores that
 * flow and a second, older one in a new temporary database, then summarizes and erases them.
 */
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Security.Accounts;
using CalvoVan.Security.Authorization;
using CalvoVan.Security.Policies;
using CalvoVan.Security.Trust;
using CalvoVan.Storage.Analysis;
using CalvoVan.Storage.Database;
using CalvoVan.Storage.Repositories;

namespace CalvoVan.Examples;

/// <summary>Licences, sessions, policy evaluation and the flow history, on the user's own input.</summary>
public static class SecurityAndStorage
{
    /// <summary>Arguments: customer, licence length in days, a process name and a remote domain.</summary>
    public static async Task RunAsync(string[] args)
    {
        string customer = args.ElementAtOrDefault(0) ?? "Example Ltd";
        // A missing or unparsable length gives 365 days.
        int days = int.TryParse(args.ElementAtOrDefault(1), out var d) ? d : 365;
        string process = args.ElementAtOrDefault(2) ?? "chrome.exe";
        string domain = args.ElementAtOrDefault(3) ?? "video.example";
        var now = DateTimeOffset.UtcNow;

        // A throwaway key pair made here; no key ships with the product.
        var (privatePem, publicPem) = Signing.GenerateKeyPair();
        // The licence runs from now to now plus the given days.
        var license = Licensing.Issue(new LicenseDocument(customer, 10, now, now.AddDays(days), ["capture"]), privatePem);
        Console.WriteLine($"licence today: {Licensing.Check(license, publicPem, now).Message}");
        // With the default 365 days, this checks day 372.
        Console.WriteLine($"licence in {days + 7} days: {Licensing.Check(license, publicPem, now.AddDays(days + 7)).State}");
        // The public key comes from a newly generated pair, not the one that signed the licence.
        Console.WriteLine($"licence with another key: {Licensing.Check(license, Signing.GenerateKeyPair().PublicPem, now).State}");

        // A session follows the directory's current role.
        var sessions = new SessionStore();
        var user = new UserAccount("operator", "Operator", SecurityRole.NetworkAdmin);
        var token = sessions.Issue(user, now);
        // "with" makes a copy demoted to ReadOnly, so the stored user keeps NetworkAdmin.
        Console.WriteLine($"session role now: {sessions.Validate(token, now, _ => user with { Role = SecurityRole.ReadOnly })?.Role}");
        // Here no lookup is passed, and a null result is printed as expired.
        Console.WriteLine($"session after 9 hours: {(sessions.Validate(token, now.AddHours(9)) is null ? "expired" : "valid")}");

        // One policy against one flow.
        var flow = new Flow
        {
            FlowId = Guid.NewGuid(), NodeId = Guid.NewGuid(), StartedAtUtc = now.AddMinutes(-5), EndedAtUtc = now,
            Direction = Direction.Outbound, LocalIp = "127.0.0.1", LocalPort = 50000, RemoteIp = "127.0.0.2", RemotePort = 443,
            Transport = TransportProtocol.Tcp, ProcessName = process, RemoteDomain = domain, BytesSent = 1200, State = FlowState.Closed,
        };
        // The type is written out in full because a bare Policy inside CalvoVan.Examples would
        // name the CalvoVan.Policy namespace.
        var policy = new Core.Models.Policy
        {
            PolicyId = Guid.NewGuid(), Version = 1, Name = "Block video", Action = PolicyAction.Block,
            Conditions = [new() { Field = "remote_domain", Operator = "contains", Value = "video" }],
        };
        Console.WriteLine($"policy: {new PolicyEvaluator().Evaluate(policy, flow, now).Reason}");

        // The flow history in a file database of its own.
        var path = Path.Combine(Path.GetTempPath(), $"calvovan-example-{Guid.NewGuid():N}.db");
        var database = new LocalDatabase(path);
        // The database is initialized before the repository below writes to it.
        await database.InitializeAsync();
        var flows = new FlowHistoryRepository(database);
        await flows.AddAsync(flow);
        // The copy has a new id and no domain, and runs from 30 to 20 minutes ago.
        await flows.AddAsync(flow with { FlowId = Guid.NewGuid(), ProcessName = "updater.exe", RemoteDomain = null, StartedAtUtc = now.AddMinutes(-30), EndedAtUtc = now.AddMinutes(-20) });
        // Both flows start within the last hour, at −5 and −30 minutes.
        var lastHour = (await flows.GetBetweenAsync(now.AddHours(-1), now)).Value;
        foreach (var app in HistoryAnalysis.Summarize(lastHour))
            Console.WriteLine($"app {app.App}: {app.Flows} flow(s), {app.TotalBytes} bytes");
        // At −25 minutes, the updater flow (−30 to −20) has started and not yet ended. The first
        // flow only starts at −5.
        Console.WriteLine($"active 25 minutes ago: {HistoryAnalysis.Snapshot(lastHour, now.AddMinutes(-25)).ActiveFlows}");
        Console.WriteLine($"erased: {(await new HistoryEraser(database).EraseAsync(null)).Value.Total} row(s) from {path}");
    }
}
