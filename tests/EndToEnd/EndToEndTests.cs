/*
 * Runs the agent and a test server as separate dotnet processes on loopback and drives them
 * through the server's HTTP API. Rig owns both processes: it patches the shared appsettings.json
 * before a run and restores it and the credentials file afterwards. It starts the server to learn
 * its port, starts the agent with environment settings that point at that port and a temporary
 * data folder, then polls the API until an expected state appears. The tests share one xUnit
 * collection, so they run one at a time over the same files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace CalvoVan.Tests.EndToEnd;

/// <summary>The agent and the server stand-in as their own processes, on loopback (J2–J7).</summary>
[Collection("Agent process")]
public sealed class EndToEndTests
{
    [Fact]
    public async Task J2_EnrolsSendsHeartbeatsAndFlowsCountsARefusedKeyAndBackfills()
    {
        using var listener = new TcpListener(IPAddress.Parse("127.0.0.45"), 0);
        listener.Start();
        using var connection = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.46"), 0)); // a connection of this machine
        await connection.ConnectAsync(IPAddress.Parse("127.0.0.45"), ((IPEndPoint)listener.LocalEndpoint).Port);
        await using var rig = new Rig();
        await rig.StartServerAsync();
        await rig.StartAgentAsync();
        // Polls the topology until an edge for this node matches the listener's address and port.
        Assert.True(await Rig.WaitAsync(async () => (await rig.GetAsync("/api/v1/topology")).GetProperty("edges").EnumerateArray()
            .Any(e => e.GetProperty("NodeId").GetString() == rig.NodeId && e.GetProperty("Destination").GetString() == "127.0.0.45"
                      && e.GetProperty("Port").GetInt32() == ((IPEndPoint)listener.LocalEndpoint).Port)));
        Assert.Equal("local-default", (await rig.GetAsync("/api/v1/nodes"))[0].GetProperty("PolicyVersion").GetString()); // from the heartbeat
        var connected = DateTimeOffset.UtcNow; // what the agent buffers while connected is backfilled without a reconnection
        Assert.True(await Rig.WaitAsync(async () => (await rig.GetAsync($"/api/v1/nodes/{rig.NodeId}/backfill")).EnumerateArray()
            .Any(b => b.GetProperty("CreatedAtUtc").GetDateTimeOffset() > connected), 30), rig.AgentText());

        // The server goes away, then comes back with another key: the agent's is refused and counted (back-off: see J5to7).
        rig.StopServer();
        var down = DateTimeOffset.UtcNow;
        await Task.Delay(6000); // a heartbeat while nothing answers
        // The server returns with a different API key, so the key the agent sends no longer
        // matches.
        await rig.StartServerAsync("e2e-other-key-0123456789");
        // Appending a newline changes the settings file the agent started with, which is what the
        // later Tamper alert prefixed config_modified checks.
        await File.AppendAllTextAsync(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), "\n");
        // The timeline is read with the new key, because this server refuses the default one.
        Assert.True(await Rig.WaitAsync(async () => (await rig.TimelineAsync("key_refused", "e2e-other-key-0123456789")).Length >= 2));

        rig.StopServer();
        await rig.StartServerAsync();
        // Back on the original key, one enrolled entry is expected, and a heartbeat buffered while
        // the server was down must appear in the backfill.
        Assert.True(await Rig.WaitAsync(async () => (await rig.TimelineAsync("enrolled")).Length == 1));
        Assert.True(await Rig.WaitAsync(async () => (await rig.GetAsync($"/api/v1/nodes/{rig.NodeId}/backfill")).EnumerateArray()
            .Any(b => b.GetProperty("CreatedAtUtc").GetDateTimeOffset() > down && b.GetProperty("PayloadJson").GetString()!.Contains("\"heartbeat\""))));
        Assert.Contains((await rig.GetAsync("/api/v1/security/alerts")).EnumerateArray(),
            a => a.GetProperty("Type").GetString() == "Tamper" && a.GetProperty("Description").GetString()!.StartsWith("config_modified: "));
    }

    [Fact]
    public async Task J3_AppliesAPushedPolicyRefusesBadOnesReappliesOnScheduleAndRestoresAfterRestart()
    {
        await using var rig = new Rig();
        await rig.StartServerAsync();
        await rig.StartAgentAsync();
        // The scheduled rule's window opens twenty seconds from now and lasts twelve seconds, in
        // local time like the time-of-day schedule.
        var from = DateTime.Now.AddSeconds(20);
        string Policy(int version, bool schema = true) => $$"""
            { {{(schema ? "\"schema\": 1," : "")}} "policyId": "0e5b6a1c-7d2f-4c3b-9a8e-1f2d3c4b5a69", "version": {{version}}, "rules": [
              { "action": "Block", "target": "8000-8100", "direction": "Inbound" },
              { "action": "Block", "target": "127.0.0.9", "schedule": { "days": ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"],
                "from": "{{from:HH:mm:ss}}", "to": "{{from.AddSeconds(12):HH:mm:ss}}" } } ] }
            """;
        // Four pushes in order: a valid version 2, the same with a wrong checksum query, one
        // without the schema field, and an older version 1.
        await rig.PushPolicyAsync(Policy(2));
        await rig.PushPolicyAsync(Policy(2), "?checksum=00");
        await rig.PushPolicyAsync(Policy(2, schema: false));
        await rig.PushPolicyAsync(Policy(1));
        var acks = await rig.AcksAsync(6); // the four answers, then the window opening and closing
        Assert.True(acks[0].GetProperty("Applied").GetBoolean(), acks[0].ToString());
        Assert.Contains("Firewall", acks[0].GetProperty("Backend").GetString());
        var rules = acks[0].GetProperty("RulesApplied").GetInt32();
        Assert.Contains("does not match its checksum", acks[1].GetProperty("Error").GetString());
        Assert.Contains("old or unknown format", acks[2].GetProperty("Error").GetString());
        Assert.Contains("Version 1 is older than the active version 2", acks[3].GetProperty("Error").GetString());
        // While the schedule window is open, more rules are in force than at acceptance; when it
        // closes, the count returns to the original.
        Assert.True(acks[4].GetProperty("RulesApplied").GetInt32() > rules);
        Assert.Equal(rules, acks[5].GetProperty("RulesApplied").GetInt32());

        // Restarted with the rules gone, the agent puts the stored policy back before it reaches the server.
        await rig.StopAgentAsync();
        // Deleting the state file kept for the PowerShell stub on PATH removes the applied rules,
        // so only the stored policy can put them back.
        File.Delete(rig.PowerShellState);
        await rig.StartAgentAsync();
        var output = rig.AgentText();
        // The restore message must come before the connection message. The range starting at 0
        // also fails when IndexOf returns -1 because the restore message is missing.
        Assert.InRange(output.IndexOf("Stored policy restored. Applied=True"), 0, output.IndexOf("Agent connected to telemetry server"));
        Assert.Contains("8000-8100", await File.ReadAllTextAsync(rig.PowerShellState));
        // A seventh acknowledgement reports version 2 again.
        Assert.Equal("2", (await rig.AcksAsync(7))[6].GetProperty("Version").GetString());
    }

    [Fact]
    public async Task J4_RunsEachDiagnosticOnThisMachineAndNamesAnUnknownOne()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=e2e.loopback", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await using var tls = await Rig.ServeAsync(k => k.Listen(IPAddress.Parse("127.0.0.44"), 443, l => l.UseHttps(certificate)), []);
        await using var rig = new Rig();
        await rig.StartServerAsync();
        await rig.StartAgentAsync();

        Assert.StartsWith("Succeeded: Ping received 3/3", await rig.CommandAsync("ping", "127.0.0.1"));
        Assert.StartsWith("Succeeded: DNS returned", await rig.CommandAsync("dns", "localhost"));
        Assert.StartsWith("Succeeded: 1:127.0.0.1 loss 0%", await rig.CommandAsync("mtr", "127.0.0.1"));
        Assert.Matches("^Succeeded: Tls1[23], CN=e2e.loopback, expires ", await rig.CommandAsync("tls", "127.0.0.44"));
        // The server's nodes endpoint answers 401 to a request without the API key, and the HTTP
        // diagnostic still reports that as success.
        Assert.StartsWith("Succeeded: HTTP 401 in ", await rig.CommandAsync("http", $"http://127.0.0.1:{rig.Port}/api/v1/nodes"));
        Assert.StartsWith("Succeeded: ", await rig.CommandAsync("route_snapshot"));
        Assert.Equal("Succeeded: Active policy version local-default.", await rig.CommandAsync("refresh_policy"));
        // The support bundle result names the agent's buffer database under the temp folder given
        // through XDG_DATA_HOME.
        Assert.Contains(Path.Combine(rig.Data, "CalvoVan", "Agent", "agent-buffer.db"), await rig.CommandAsync("collect_support_bundle"));
        Assert.Equal("Failed: Unsupported diagnostic.", await rig.CommandAsync("teleport", "127.0.0.1"));
    }

    [Fact]
    public async Task J5to7_CaptureUpdateAndCredentialRotationWithBackOffAndRollbackThroughCommands()
    {
        // A random 50,000-byte package is served at every path, so any URL on this server
        // downloads it.
        var package = RandomNumberGenerator.GetBytes(50_000);
        await using var web = await Rig.ServeAsync(k => k.Listen(IPAddress.Loopback, 0), package);
        await using var rig = new Rig();
        await rig.StartServerAsync();
        await rig.StartAgentAsync();

        // A second start while the 30-second capture is running is refused.
        Assert.StartsWith("Succeeded: Capture started: ", await rig.CommandAsync("start_capture", "seconds=30;megabytes=1;selected_pcap_mode=headers-only"));
        Assert.Equal("Failed: A capture is already running; stop it first.", await rig.CommandAsync("start_capture", "seconds=5"));
        // The saved path and SHA-256 are parsed from the stop message, and the hash is checked
        // against the file itself as lower-case hex.
        var saved = Regex.Match(await rig.CommandAsync("stop_capture"), @"^Succeeded: Capture saved: (\S+\.pcap) \(\d+ packets, \d+ bytes\), sha256 ([0-9a-f]{64})\.$");
        Assert.True(saved.Success);
        Assert.Equal(saved.Groups[2].Value, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(saved.Groups[1].Value))).ToLowerInvariant());
        File.Delete(saved.Groups[1].Value);

        var url = web.Urls.First() + "/agent.msi";
        // A hash that does not match the downloaded bytes makes staging fail.
        Assert.StartsWith("Failed: The package SHA-256 did not match", await rig.CommandAsync("install_update", $"url={url};sha256={new string('0', 64)};version=9.9.9"));
        var sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        // With the right hash, the package is staged and a manifest under the shared folder
        // records its path. The test compares the bytes and then removes both files.
        Assert.Equal($"Succeeded: Update staged: 9.9.9, sha256 {sha}.", await rig.CommandAsync("install_update", $"url={url};sha256={sha};version=9.9.9"));
        var manifest = Path.Combine(Rig.Shared, "updates", "pending-update.json");
        var staged = JsonNode.Parse(await File.ReadAllTextAsync(manifest))!["PackagePath"]!.GetValue<string>();
        Assert.Equal(package, await File.ReadAllBytesAsync(staged));
        File.Delete(staged);
        File.Delete(manifest);

        // A key as short as "short" is refused before anything is stored.
        Assert.StartsWith("Failed: The key was refused", await rig.CommandAsync("rotate_credentials", "short"));
        Assert.StartsWith("Succeeded: The new key is stored", await rig.CommandAsync("rotate_credentials", "e2e-rotated-key-0123456789"));
        Assert.True(await Rig.WaitAsync(async () => (await rig.TimelineAsync("connected")).Length == 1));
        // RefuseNewKey has the server reject the rotated key. The agent is expected to retry with
        // back-off, fall back to the previous key and connect a second time, so up to 180 seconds
        // are allowed.
        Assert.StartsWith("Succeeded: The new key is stored", await rig.CommandAsync("rotate_credentials", "e2e-refused-key-0123456789", refuse: true));
        Assert.True(await Rig.WaitAsync(async () => (await rig.TimelineAsync("connected")).Length == 2, 180));
        var refused = await rig.TimelineAsync("key_refused");
        Assert.Equal(3, refused.Length);
        Assert.True(refused[2] - refused[0] >= TimeSpan.FromSeconds(14), "no back-off"); // 5 s heartbeats; waits of 5, then 10 s
        Assert.Contains("The new server key was not accepted; the previous key is used again.", rig.AgentText());
    }
}

/// <summary>The stand-in and the agent started from the test's build output, with the agent's data in a temp folder.</summary>
internal sealed class Rig : IAsyncDisposable
{
    /// <summary>
    /// API key the server starts with by default, sent by the agent and by every test request.
    /// </summary>
    public const string Key = "e2e-operator-key-0123456789";
    /// <summary>
    /// Machine-wide data folder of the agent; with DoNotVerify the path is returned even if it does
    /// not exist yet.
    /// </summary>
    public static readonly string Shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalvoVan", "Agent");
    private static readonly string Bin = AppContext.BaseDirectory;
    /// <summary>
    /// The settings file in the build output is also read by the agent process, which is why it is
    /// patched here and restored on dispose.
    /// </summary>
    private readonly string _settings = Path.Combine(Bin, "appsettings.json"), _credentials = Path.Combine(Shared, "credentials.json");
    private readonly string _originalSettings;
    private readonly byte[]? _originalCredentials;
    private readonly HttpClient _http = new();
    private readonly StringBuilder _agentOutput = new();
    private Process? _server, _agent;

    public Rig()
    {
        // Keeps the original text, then sets a 5-second heartbeat and allows insecure updates; ??=
        // creates the Agent section when it is missing.
        _originalSettings = File.ReadAllText(_settings);
        var settings = JsonNode.Parse(_originalSettings)!.AsObject();
        var agent = (settings["Agent"] ??= new JsonObject()).AsObject();
        (agent["HeartbeatIntervalSeconds"], agent["AllowInsecureUpdates"]) = (5, true);
        File.WriteAllText(_settings, settings.ToJsonString());
        // A key rotated by an earlier run would replace the configured one.
        if (File.Exists(_credentials)) { _originalCredentials = File.ReadAllBytes(_credentials); File.Delete(_credentials); }
    }

    /// <summary>
    /// Each rig gets a fresh temp folder, used as the server's working directory and the agent's
    /// XDG data and config home, and deleted on dispose.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory("calvovan-e2e-").FullName;
    public string PowerShellState => Path.Combine(Data, "powershell-state.json");
    public int Port { get; private set; }
    public string? NodeId { get; private set; }

    /// <summary>
    /// Port is 0 on the first start, so the server picks a free port. Restarts reuse the port read
    /// from its output, which keeps the agent's configured URL valid.
    /// </summary>
    public async Task StartServerAsync(string key = Key)
    {
        var output = new StringBuilder();
        _server = Start("CalvoVan.Server.Stub.dll", $"--urls http://127.0.0.1:{Port} --ApiKey {key}", Data, output, []);
        Assert.True(await WaitAsync(() => Task.FromResult(Text(output).Contains("Now listening on: "))), Text(output));
        // Takes the port from the server's "Now listening on" output line.
        Port = int.Parse(Regex.Match(Text(output), @"127\.0\.0\.1:(\d+)").Groups[1].Value);
    }

    public void StopServer()
    {
        // The server is killed rather than asked to stop, and WaitForExit waits for it to end
        // before a restart reuses the port.
        _server!.Kill();
        _server.WaitForExit();
    }

    /// <summary>Starts the agent the README's way (settings in environment variables) and waits for its enrolment.</summary>
    public async Task StartAgentAsync()
    {
        // Walks up from the build output to the folder that holds the solution file, to locate
        // stubs/powershell.
        var root = new DirectoryInfo(Bin);
        while (!File.Exists(Path.Combine(root.FullName, "CalvoVan.slnx"))) root = root.Parent!;
        // Output from an earlier agent run is cleared, so waits and ordering checks see only this
        // run.
        lock (_agentOutput) _agentOutput.Clear();
        // Settings reach the agent through environment variables, where double underscores map to
        // nested keys. PATH puts the stubs/powershell folder first.
        _agent = Start("CalvoVan.Agent.dll", "", Bin, _agentOutput, new()
        {
            ["XDG_DATA_HOME"] = Data, ["XDG_CONFIG_HOME"] = Data, ["CALVOVAN_POWERSHELL_STATE"] = PowerShellState,
            ["PATH"] = Path.Combine(root.FullName, "stubs", "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            ["Agent__Mode"] = "Managed", ["Agent__ServerUrl"] = $"ws://127.0.0.1:{Port}/telemetry", ["Agent__ServerApiKey"] = Key,
        });
        Assert.True(await WaitAsync(() => Task.FromResult(AgentText().Contains("Agent connected to telemetry server"))), AgentText());
        // Waits until exactly one node is listed, then keeps its id for the per-node requests.
        Assert.True(await WaitAsync(async () => (await GetAsync("/api/v1/nodes")).GetArrayLength() == 1));
        NodeId = (await GetAsync("/api/v1/nodes"))[0].GetProperty("NodeId").GetString();
    }

    /// <summary>
    /// Calls libc kill directly to send signal 15 (SIGTERM), which lets the agent shut down
    /// gracefully; on Unix, Process.Kill does not.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public async Task StopAgentAsync()
    {
        Assert.Equal(0, kill(_agent!.Id, 15));
        // Waits up to 60 seconds for the agent to finish after the signal.
        await _agent.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
    }

    public string AgentText() => Text(_agentOutput);

    /// <summary>
    /// Every API request carries X-Api-Key. A different key is passed while the server runs with
    /// another one.
    /// </summary>
    public async Task<JsonElement> GetAsync(string path, string key = Key)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{Port}{path}") { Headers = { { "X-Api-Key", key } } };
        using var response = await _http.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>When each timeline entry of the type happened, oldest first.</summary>
    public async Task<DateTimeOffset[]> TimelineAsync(string type, string key = Key) =>
        [.. (await GetAsync("/api/v1/timeline", key)).EnumerateArray().Where(e => e.GetProperty("Type").GetString() == type)
            .Select(e => e.GetProperty("TimestampUtc").GetDateTimeOffset()).Order()];

    /// <summary>
    /// The server must answer 202 Accepted to every push, even to policies the agent later refuses;
    /// refusals show only in the acks.
    /// </summary>
    public async Task PushPolicyAsync(string json, string query = "")
    {
        var response = await PostAsync($"/api/v1/nodes/{NodeId}/policy{query}", new StringContent(json, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
    }

    public async Task<JsonElement[]> AcksAsync(int count)
    {
        // Waits for at least count acks, then reads the whole list again, which may hold more than
        // count.
        Assert.True(await WaitAsync(async () => (await GetAsync($"/api/v1/nodes/{NodeId}/acks")).GetArrayLength() >= count), AgentText());
        return [.. (await GetAsync($"/api/v1/nodes/{NodeId}/acks")).EnumerateArray()];
    }

    /// <summary>Sends a command and returns "State: Result" once the agent answered.</summary>
    public async Task<string> CommandAsync(string name, string? target = null, bool refuse = false)
    {
        var sent = await PostAsync($"/api/v1/nodes/{NodeId}/commands", JsonContent.Create(new { Diagnostic = name, Target = target, RefuseNewKey = refuse }));
        var id = (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("CommandId").GetString();
        var answer = "";
        // Polls until the state no longer starts with Running. Single throws
        // InvalidOperationException while the id is not yet listed, and WaitAsync swallows that
        // and retries.
        Assert.True(await WaitAsync(async () =>
        {
            var command = (await GetAsync($"/api/v1/nodes/{NodeId}/commands")).EnumerateArray().Single(c => c.GetProperty("CommandId").GetString() == id);
            answer = $"{command.GetProperty("State").GetString()}: {command.GetProperty("Result").GetString()}";
            return !answer.StartsWith("Running");
        }), name);
        return answer;
    }

    /// <summary>A web server in the test on loopback that answers every GET with <paramref name="body"/>.</summary>
    public static async Task<WebApplication> ServeAsync(Action<KestrelServerOptions> listen, byte[] body)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(listen);
        var app = builder.Build();
        // The catch-all route answers every path with the same bytes.
        app.MapGet("/{**path}", () => Results.Bytes(body));
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Polls every 250 ms until the condition is true or the deadline passes. The listed
    /// exceptions, typical of a server not up yet or a reply not yet in the expected shape, are
    /// swallowed and retried; any other exception propagates.
    /// </summary>
    public static async Task<bool> WaitAsync(Func<Task<bool>> condition, int seconds = 120)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(250))
        {
            try { if (await condition()) return true; }
            catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException or IndexOutOfRangeException or KeyNotFoundException) { }
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Kills any process still running, then restores the settings text and the credentials
        // file as they were before the rig. A credentials file created during the run is deleted.
        foreach (var process in new[] { _agent, _server })
        {
            if (process is { HasExited: false }) { process.Kill(); await process.WaitForExitAsync(); }
        }
        File.WriteAllText(_settings, _originalSettings);
        if (_originalCredentials is not null) File.WriteAllBytes(_credentials, _originalCredentials);
        else if (File.Exists(_credentials)) File.Delete(_credentials);
        _http.Dispose();
        Directory.Delete(Data, recursive: true);
    }

    private Task<HttpResponseMessage> PostAsync(string path, HttpContent content) =>
        _http.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Port}{path}") { Content = content, Headers = { { "X-Api-Key", Key } } });

    private static string Text(StringBuilder output)
    {
        // Builders are appended to from the process event threads, so reads take the same lock.
        lock (output) return output.ToString();
    }

    private static Process Start(string dll, string arguments, string directory, StringBuilder output, Dictionary<string, string> environment)
    {
        // Uses the dotnet host of the test run when DOTNET_HOST_PATH is set, and otherwise dotnet
        // from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"{Path.Combine(Bin, dll)} {arguments}")
        {
            WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        var process = new Process { StartInfo = start };
        // stdout and stderr are appended to one builder under its lock; asynchronous reading
        // begins only after Start.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
