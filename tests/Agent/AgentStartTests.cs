/*
 * Runs the built agent as a separate process with no server. Its heartbeat interval is shortened
 * through appsettings.json, and its data and config folders point to a temporary directory. The
 * test waits for a heartbeat log line, then touches the settings file so the agent reports a
 * config_modified tamper event. It then stops the agent with a signal and expects exit code 0.
 * Last, it reads the identity file and the SQLite buffer, which should hold both a heartbeat and
 * the tamper event. The original settings are restored in finally. WaitForAsync is shared with
 * AgentCommandTests.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using CalvoVan.Storage.Database;
using CalvoVan.Storage.Repositories;

namespace CalvoVan.Tests.Agent;

[Collection("Agent process")] // shares the agent's build output and settings file with tests/EndToEnd
public class AgentStartTests
{
    /// <summary>
    /// Calls kill from libc to send a POSIX signal, so this test needs a Unix-like system.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    // J1: the agent process, no server: identity, SQLite heartbeat buffer, tamper event, clean stop.
    [Fact]
    public async Task Agent_StartsBuffersHeartbeatsReportsChangedSettingsAndStopsCleanly()
    {
        var bin = AppContext.BaseDirectory;
        var settingsPath = Path.Combine(bin, "appsettings.json");
        var identityPath = Path.Combine(bin, "node-identity.json");
        var original = await File.ReadAllTextAsync(settingsPath);
        var data = Directory.CreateTempSubdirectory("calvovan-agent-").FullName;
        // Deleting the identity file makes the agent write a new one, which is checked after it
        // exits.
        File.Delete(identityPath);
        var settings = JsonNode.Parse(original)!.AsObject();
        (settings["Agent"] ??= new JsonObject())["HeartbeatIntervalSeconds"] = 5;
        await File.WriteAllTextAsync(settingsPath, settings.ToJsonString());
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", Path.Combine(bin, "CalvoVan.Agent.dll"))
        {
            WorkingDirectory = bin, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["XDG_DATA_HOME"] = data, ["XDG_CONFIG_HOME"] = data },
        };
        var output = new StringBuilder();
        using var agent = new Process { StartInfo = start };
        // Output lines arrive on another thread, so the builder is locked here and in Contains.
        agent.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        try
        {
            agent.Start();
            agent.BeginOutputReadLine();
            Assert.True(await WaitForAsync(() => Contains(output, "Agent heartbeat.")), output.ToString());
            // Appending a newline changes the file on disk without changing any setting.
            await File.AppendAllTextAsync(settingsPath, "\n");
            Assert.True(await WaitForAsync(() => Contains(output, "Tamper event detected. Type=config_modified")), output.ToString());

            // Signal 15 is SIGTERM, which asks the agent to shut down gracefully.
            Assert.Equal(0, kill(agent.Id, 15));
            await agent.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            Assert.Equal(0, agent.ExitCode);
            Assert.Contains("Agent stopping gracefully", output.ToString());
        }
        finally
        {
            if (!agent.HasExited) agent.Kill();
            await File.WriteAllTextAsync(settingsPath, original);
        }

        Assert.Contains("\"NodeId\"", await File.ReadAllTextAsync(identityPath));
        var buffer = new HeartbeatBufferRepository(new LocalDatabase(Path.Combine(data, "CalvoVan", "Agent", "agent-buffer.db")));
        var pending = (await buffer.GetPendingAsync(100)).Value.Select(p => p.Payload).ToList();
        Assert.Contains(pending, p => p.Contains("\"type\":\"heartbeat\""));
        Assert.Contains(pending, p => p.Contains("\"type\":\"tamper_event\"") && p.Contains("config_modified"));
        // The temporary directory is removed only if every assertion above passed.
        Directory.Delete(data, recursive: true);
    }

    private static bool Contains(StringBuilder output, string text)
    {
        lock (output) return output.ToString().Contains(text);
    }

    /// <summary>
    /// Checks the condition every 100 ms, seconds × 10 times, then once more. With 30 seconds that
    /// is 300 tries plus a final check.
    /// </summary>
    internal static async Task<bool> WaitForAsync(Func<bool> condition, int seconds = 60)
    {
        for (var waited = 0; waited < seconds * 10; waited++)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }

        return condition();
    }
}
