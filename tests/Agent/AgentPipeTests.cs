/*
 * Checks that the agent's named-pipe status server writes the current status snapshot as JSON to
 * each client that connects. The status is changed before each connection, so the second read must
 * show the newer policy.
 */
using System.IO.Pipes;
using System.Text.Json;
using CalvoVan.Agent;
using CalvoVan.Agent.Ipc;
using CalvoVan.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalvoVan.Tests.Agent;

public class AgentPipeTests
{
    // J8: the status pipe answers each client with the snapshot as it is now.
    [Fact]
    public async Task PipeServer_AnswersClientWithCurrentStatus()
    {
        var status = new AgentStatus();
        using var server = new AgentPipeServer(status, NullLogger<AgentPipeServer>.Instance);
        await server.StartAsync(CancellationToken.None);
        try
        {
            foreach (var policy in new[] { "v1", "v2" })
            {
                status.Update(current => current with { NodeId = "node-1", ActivePolicy = policy, Connected = true });
                await using var client = new NamedPipeClientStream(".", AgentStatusSnapshot.PipeName, PipeDirection.In);
                await client.ConnectAsync(30_000);
                // DeserializeAsync reads the pipe to its end, so it completes only after the
                // server finishes writing and closes its side.
                var snapshot = await JsonSerializer.DeserializeAsync<AgentStatusSnapshot>(client);
                // The snapshot is compared by value with the status held at that moment.
                Assert.Equal(status.Current, snapshot);
            }
        }
        finally
        {
            await server.StopAsync(CancellationToken.None);
        }
    }
}
