/*
 * Runs a JSON policy document through deserialization, compilation against a fixed clock and a
 * path expander, and snapshot building. It then applies the snapshot through Windows enforcement
 * and through a composite of its firewall and QoS parts. After each step it checks the firewall
 * rule and QoS policy names held in a JSON state file. Tests in the PowerShell collection run one
 * at a time and share that one file, whose location and PATH entry StateFile sets once per process
 * before any apply.
 */
using System.Text;
using System.Text.Json;
using CalvoVan.Policy;

namespace CalvoVan.Tests.PolicyJobs;

/// <summary>Tests that change the PowerShell stand-in's firewall/QoS state share this collection so they do not overlap.</summary>
[CollectionDefinition("PowerShell")]
public sealed class PowerShellCollection
{
    /// <summary>
    /// Guards the one-time PATH and environment setup so that concurrent callers all get the same
    /// state file.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _state;

    /// <summary>Puts stubs/powershell first on PATH and returns the stand-in's state file.</summary>
    public static string StateFile()
    {
        lock (Gate)
        {
            if (_state is null)
            {
                // Climbs from the test output folder to the first ancestor that holds
                // CalvoVan.slnx, so the stubs/powershell folder is found relative to that root.
                var root = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(root.FullName, "CalvoVan.slnx"))) root = root.Parent!;
                // Prepending the folder makes its powershell take precedence on PATH for every
                // process started afterwards.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                _state = Path.Combine(Directory.CreateTempSubdirectory("calvovan-ps").FullName, "state.json");
                // Started processes receive the state file path through this variable; the file
                // itself is not created here.
                Environment.SetEnvironmentVariable("CALVOVAN_POWERSHELL_STATE", _state);
            }
            return _state;
        }
    }

    /// <summary>The names of the firewall rules and QoS policies the stand-in holds.</summary>
    public static (string[] Rules, string[] Qos) Held()
    {
        // Until an apply has written the file, both lists are empty.
        if (!File.Exists(StateFile())) return ([], []);
        using var state = JsonDocument.Parse(File.ReadAllText(StateFile()));
        string[] Names(string table) => state.RootElement.GetProperty(table).EnumerateArray().Select(e => e.GetProperty("Name").GetString()!).ToArray();
        return (Names("FirewallRules"), Names("QosPolicies"));
    }
}

[Collection("PowerShell")]
public class ManagedPolicyTests
{
    private const string Document = """
        {"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":3,"name":"Office",
         "rules":[
          {"action":"Block","target":"%GAMES%\\game.exe","direction":"Outbound"},
          {"action":"Allow","target":"203.0.113.0/24","protocol":"Tcp"},
          {"action":"Block","target":"8000-8100"},
          {"action":"LimitBandwidth","target":"C:\\Tools\\sync.exe","uploadBps":5000000},
          {"action":"MonitorOnly","target":"service:Dnscache"}]}
        """;

    private static readonly DateTimeOffset Utc = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every compile treats Utc as the current instant, and the local time defaults to the same
    /// reading unless a test passes its own. %GAMES% expands to C:\Games, so the document's first
    /// rule targets C:\Games\game.exe.
    /// </summary>
    private static ManagedPolicyCompilation Compile(string json, DateTime? local = null) =>
        ManagedPolicyCompiler.Compile(ManagedPolicySerializer.Deserialize(Encoding.UTF8.GetBytes(json))!, Utc, local ?? Utc.DateTime,
            p => p.Replace("%GAMES%", @"C:\Games"));

    [Fact]
    public async Task Document_CompilesToSnapshot_AndAppliesThroughWindowsAndCompositeEnforcement()
    {
        PowerShellCollection.StateFile();
        // A checksum over the string must equal the checksum over its UTF-8 bytes.
        Assert.Equal(ManagedPolicySerializer.Checksum(Document), ManagedPolicySerializer.Checksum(Encoding.UTF8.GetBytes(Document)));

        var compiled = Compile(Document);
        Assert.True(compiled.IsValid, string.Join(" ", compiled.Errors));
        var snapshot = PolicySnapshot.Compile(compiled.Bundle);
        // The document's five rules yield four snapshot rules plus the single bandwidth entry
        // asserted below.
        Assert.Equal(4, snapshot.Rules.Count);
        Assert.Equal(FirewallAction.Mark, snapshot.Rules[3].Action);
        Assert.Equal("game.exe", snapshot.FindApp(snapshot.Rules[0].AppId!.Value)!.FileName);
        // Looking up the expanded path in different letter case still finds the app.
        Assert.NotNull(snapshot.FindApp(@"c:\games\GAME.exe"));
        Assert.Equal(new PortRange(8000, 8100), snapshot.Rules[2].RemotePorts);
        Assert.Equal(5000000UL, Assert.Single(snapshot.Bandwidth).UploadBps);

        var windows = new WindowsEnforcement();
        var result = await windows.ApplyAsync(snapshot);
        Assert.True(result.Applied, result.Error);
        // game outbound, the range in and out over TCP, the ports in and out over TCP and UDP, one QoS policy
        Assert.Equal(8, result.RulesApplied);
        // Of the 8 applied items, 1 + 2 + 4 = 7 are firewall rules and 1 is a QoS policy, and the
        // state file holds exactly those.
        Assert.Equal((7, 1), (PowerShellCollection.Held().Rules.Length, PowerShellCollection.Held().Qos.Length));

        var composite = new CompositeEnforcement("Firewall + QoS", new WindowsEnforcement(PlanKinds.Firewall), new WindowsEnforcement(PlanKinds.Qos));
        result = await composite.ApplyAsync(snapshot);
        Assert.True(result.Applied, result.Error);
        Assert.Equal(8, result.RulesApplied);
        // Applying the same snapshot again through the split parts still leaves 7 firewall rules,
        // not 14.
        Assert.Equal(7, PowerShellCollection.Held().Rules.Length);

        Assert.True((await composite.UndoAsync()).Applied);
        // Undo through the composite removes both kinds of entry.
        Assert.Equal((0, 0), (PowerShellCollection.Held().Rules.Length, PowerShellCollection.Held().Qos.Length));
    }

    /// <summary>
    /// Each document carries one defect and must produce exactly one error containing the given
    /// text; the last document omits schema, which is reported as format 0.
    /// </summary>
    [Theory]
    [InlineData("""{"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[{"action":"Block","target":"game"}]}""", "not a program path")]
    [InlineData("""{"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[{"action":"Block","target":"100-70000"}]}""", "invalid port")]
    [InlineData("""{"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[{"action":"Block","target":"10.0.0.0/40"}]}""", "invalid address range")]
    [InlineData("""{"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[{"action":"LimitBandwidth","target":"443"}]}""", "no upload or download")]
    [InlineData("""{"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[]}""", "format 0")]
    public void BrokenDocument_IsRefused(string json, string error)
    {
        var compiled = Compile(json);
        Assert.False(compiled.IsValid);
        Assert.Contains(error, Assert.Single(compiled.Errors));
        // This check does not depend on the case: changing one word of the document must change
        // its checksum.
        Assert.NotEqual(ManagedPolicySerializer.Checksum(Document), ManagedPolicySerializer.Checksum(Document.Replace("Block", "Allow")));
    }

    [Fact]
    public void OvernightScheduleAndExpiry_DecideTheRulesInForce()
    {
        // Rule one is in force on Monday from 22:00 until 06:00 the next morning; rule two expires
        // before the fixed Utc instant, so it is never in force.
        const string json = """
            {"schema":1,"policyId":"5f0c2b7e-8f1a-4c55-9c1e-0d6a4b8e2a11","version":1,"rules":[
             {"action":"Block","target":"C:\\Games\\game.exe","schedule":{"days":["Monday"],"from":"22:00","to":"06:00"}},
             {"action":"Allow","target":"443","expiresAtUtc":"2026-03-01T00:00:00Z"}]}
            """;
        var night = Compile(json, new DateTime(2026, 3, 3, 3, 0, 0));   // Tuesday 03:00, still Monday's window
        var noon = Compile(json, new DateTime(2026, 3, 3, 12, 0, 0));
        Assert.Single(night.Bundle.Rules);
        // At noon the overnight window has closed and the expired rule stays out, so no rule
        // remains.
        Assert.Empty(noon.Bundle.Rules);
        Assert.NotEqual(night.ActiveSignature, noon.ActiveSignature);
        // Monday 23:00 has the same active rule set as 03:00 the next day, so the signature
        // follows the rules in force rather than the clock.
        Assert.Equal(night.ActiveSignature, Compile(json, new DateTime(2026, 3, 2, 23, 0, 0)).ActiveSignature);
    }

    [Fact]
    public async Task FailedApply_LeavesNothingBehind()
    {
        PowerShellCollection.StateFile();
        var snapshot = PolicySnapshot.Compile(Compile(Document).Bundle);
        // The QoS part points at an executable path that does not exist, so its apply fails after
        // the firewall part has run.
        var broken = new CompositeEnforcement("both", new WindowsEnforcement(PlanKinds.Firewall), new WindowsEnforcement(PlanKinds.Qos, "/nonexistent/powershell.exe"));
        var result = await broken.ApplyAsync(snapshot);
        Assert.False(result.Applied);
        Assert.Contains("could not be started", result.Error);
        // The firewall rules added by the first part must be gone after the failed apply.
        Assert.Empty(PowerShellCollection.Held().Rules);

        var blockAll = PolicySnapshot.Compile(Compile(Document).Bundle with { DefaultMode = DefaultPolicyMode.BlockAll });
        result = await new WindowsEnforcement().ApplyAsync(blockAll);
        Assert.False(result.Applied);
        // A snapshot whose default mode blocks everything is refused, with exactly the reason text
        // EnforcementPolicySupport gives for it.
        Assert.Equal(EnforcementPolicySupport.UnsupportedReason(blockAll), result.Error);
    }
}
