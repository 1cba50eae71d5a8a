/*
 * Runs a loop until the host stops. Each pass creates a single-instance, send-only named pipe,
 * waits for one client, writes the current status snapshot as JSON and flushes it. The pipe is
 * then disposed before the next pass creates a new one, and each client gets the snapshot as it
 * stood when it connected.
 */
using System.IO.Pipes;
using System.Text.Json;
using CalvoVan.Core.Models;

namespace CalvoVan.Agent.Ipc;

/// <summary>
/// Serves the agent's current status as JSON to each client of the named pipe
/// <see cref="AgentStatusSnapshot.PipeName"/>, one client at a time.
/// </summary>
public sealed class AgentPipeServer(AgentStatus status, ILogger<AgentPipeServer> logger) : BackgroundService
{
    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Allowing only one server instance limits the pipe to one client at a time. The
                // await using disposes this instance at the end of each pass.
                await using var pipe = new NamedPipeServerStream(AgentStatusSnapshot.PipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                await JsonSerializer.SerializeAsync(pipe, status.Current, cancellationToken: stoppingToken).ConfigureAwait(false);
                await pipe.FlushAsync(stoppingToken).ConfigureAwait(false);
                // This waits until the client has read every byte, so disposing the pipe does not
                // cut off the JSON it is still reading.
                if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Stopping the host while waiting or writing ends the loop quietly.
                return;
            }
            catch (IOException exception)
            {
                // A client that disconnects mid-write only costs that pass; the loop goes on to
                // serve the next client.
                logger.LogDebug(exception, "A status pipe client went away.");
            }
        }
    }
}
