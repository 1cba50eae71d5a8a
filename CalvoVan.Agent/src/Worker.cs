/*
 * Runs the agent as a hosted background loop: it loads or creates a node identity, restores stored
 * policy state, then connects to a WebSocket telemetry server when one is configured. On every
 * timer tick it reconnects if needed, buffers and sends a heartbeat, sends flow and policy
 * acknowledgements, and replays buffered payloads until the server acknowledges them. Once a
 * connection succeeds, a separate receive loop runs alongside the timer loop and handles policy
 * updates and remote diagnostic commands. Policy acknowledgements are shared between the two loops
 * through a locked pending list. Connection failures back off exponentially, and repeated key
 * refusals shortly after a key rotation roll back to the previous key.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using CalvoVan.Agent.Ipc;
using CalvoVan.Agent.Enforcement;
using CalvoVan.Agent.Commands;
using CalvoVan.Agent.Tamper;
using CalvoVan.Agent.Policy;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Core.Results;
using CalvoVan.Diagnostics.Dns;
using CalvoVan.Diagnostics.Http;
using CalvoVan.Diagnostics.Mtr;
using CalvoVan.Diagnostics.Ping;
using CalvoVan.Diagnostics.Tls;
using CalvoVan.Network.Adapters;
using CalvoVan.Network.Connections;
using CalvoVan.Network.Routes;
using CalvoVan.Protocols.Transport;
using CalvoVan.Protocols.V1;
using CalvoVan.Storage.Database;
using CalvoVan.Storage.Repositories;

namespace CalvoVan.Agent;

/// <summary>
/// Background worker that periodically publishes heartbeats and telemetry and handles server commands.
/// </summary>
public sealed class Worker(
    ILogger<Worker> logger,
    IConfiguration configuration,
    NetworkAdapterService adapters,
    AgentStatus agentStatus) : BackgroundService
{
    private readonly ILogger<Worker> _logger = logger;
    private readonly IConfiguration _configuration = configuration;
    private readonly NetworkAdapterService _adapters = adapters;
    private readonly AgentStatus _agentStatus = agentStatus;
    /// <summary>
    /// Credentials, captures and staged updates live under the machine-wide application data
    /// folder. The heartbeat buffer and managed policy state live under the local application data
    /// folder instead.
    /// </summary>
    private static readonly string AgentDataDirectory = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolderOption.DoNotVerify),
        "CalvoVan",
        "Agent");
    /// <summary>
    /// Enforces a floor of 5 seconds: a configured value of 2 gives 5 seconds, and a missing value
    /// gives the default of 30.
    /// </summary>
    private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(Math.Max(5, configuration.GetValue<int>("Agent:HeartbeatIntervalSeconds", 30)));
    private readonly HeartbeatBufferRepository _heartbeatBuffer = CreateHeartbeatBuffer();
    /// <summary>
    /// Is null when no ws or wss server URL is configured. Every method checks for null before
    /// using it, so the agent then only buffers locally.
    /// </summary>
    private readonly WssTelemetryClient? _transport = CreateTransport(configuration);
    /// <summary>
    /// An empty string is sent in the hello message when no enrollment token is configured.
    /// </summary>
    private readonly string _enrollmentToken = configuration["Agent:EnrollmentToken"] ?? string.Empty;
    /// <summary>
    /// Is the configured key that the credential store falls back to through Current when it has no
    /// rotated key.
    /// </summary>
    private readonly string? _serverApiKey = configuration["Agent:ServerApiKey"];
    private readonly CredentialStore _credentials = new(Path.Combine(AgentDataDirectory, "credentials.json"));
    private readonly AgentCaptureService _capture = new(
        Path.Combine(AgentDataDirectory, "captures"),
        allowFullPackets: configuration.GetValue<bool>("Agent:AllowFullPacketCapture"));
    private readonly UpdateStager _updates = new(
        Path.Combine(AgentDataDirectory, "updates"),
        publicKeyPem: LoadPublicKey(configuration),
        allowInsecure: configuration.GetValue<bool>("Agent:AllowInsecureUpdates"));
    private readonly ConnectionTableService _connections = new();
    private readonly PolicyStateStore _policyStore = new();
    private readonly TamperMonitor _tamperMonitor = new();
    private readonly PolicyApplicationService _policyApplication = new();
    private readonly FlowEnforcementEngine _enforcement = new(new(), logger: NullLogger<FlowEnforcementEngine>.Instance);
    /// <summary>
    /// Is set by the receive loop when credentials rotate and is read after the diagnostic result
    /// is sent. It is volatile because the receive loop runs as its own task beside the timer loop.
    /// </summary>
    private volatile bool _reconnectRequested;
    /// <summary>
    /// Starts at MinValue so the first connection attempt is never delayed. After each failure it
    /// is pushed forward by the backoff delay.
    /// </summary>
    private DateTimeOffset _nextConnectionAttemptUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts consecutive failed connection attempts and feeds the exponential backoff. A
    /// successful connect or a key rollback resets it.
    /// </summary>
    private int _connectionFailures;
    /// <summary>
    /// Counts consecutive unauthorized refusals only; any other kind of failure resets it to zero.
    /// </summary>
    private int _keyRefusals;
    /// <summary>
    /// Is reported in heartbeats and the agent status. It starts at a placeholder until the stored
    /// or managed policy sets a real version.
    /// </summary>
    private string _activePolicyVersion = "local-default";
    /// <summary>
    /// Holds the unawaited receive loop so a second loop is not started while one is still running.
    /// </summary>
    private Task? _receiveTask;

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The identity must exist before the transport is given a node id and key, because both
        // are sent when connecting.
        var identity = await LoadIdentityAsync(stoppingToken).ConfigureAwait(false);
        if (_transport is not null)
        {
            _transport.NodeId = identity.NodeId.ToString("D");
            // Current prefers a rotated key if the store holds one and otherwise falls back to the
            // configured key.
            _transport.ApiKey = _credentials.Current(_serverApiKey);
        }

        await InitializeBufferAsync(stoppingToken).ConfigureAwait(false);
        var policyState = await _policyStore.LoadAsync(stoppingToken).ConfigureAwait(false);
        _activePolicyVersion = policyState.Version;
        await _policyApplication.LoadAsync(stoppingToken).ConfigureAwait(false);
        // A restored policy produces an acknowledgement for the server. It is added without the
        // lock because the receive loop has not started yet.
        var restoredPolicy = await _managedPolicy.RestoreAsync(stoppingToken).ConfigureAwait(false);
        if (restoredPolicy is not null)
        {
            _logger.LogInformation("Stored policy restored. Applied={Applied} Error={Error}", restoredPolicy.Applied, restoredPolicy.Error);
            // The active version changes only when the restored policy actually applied; a failed
            // restore keeps the version from the policy state store.
            if (restoredPolicy.Applied) _activePolicyVersion = restoredPolicy.Version;
            _pendingAcks.Add(restoredPolicy);
        }
        _agentStatus.Update(current => current with
        {
            NodeId = identity.NodeId.ToString("D"),
            Hostname = identity.Hostname,
            AgentVersion = identity.AgentVersion,
            ServerUrl = _configuration["Agent:ServerUrl"] ?? string.Empty,
            Organization = _configuration["Agent:Organization"] ?? string.Empty,
            Managed = string.Equals(_configuration["Agent:Mode"], "Managed", StringComparison.OrdinalIgnoreCase),
            ActivePolicy = _activePolicyVersion
        });

        _logger.LogInformation(
            "Agent started. NodeId={NodeId} Hostname={Hostname} Version={Version} HeartbeatInterval={IntervalSeconds}s",
            identity.NodeId,
            identity.Hostname,
            identity.AgentVersion,
            _heartbeatInterval.TotalSeconds);

        try
        {
            // Connects and sends one heartbeat immediately, so the first report does not wait a
            // full timer interval.
            await TryConnectAndEnrollAsync(identity, stoppingToken).ConfigureAwait(false);
            await PublishHeartbeatAsync(identity, stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(_heartbeatInterval);
            // The loop ends only through cancellation. WaitForNextTickAsync then throws, and the
            // filtered catch below turns that into a graceful stop.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                if (_transport is not null && !_transport.IsConnected)
                {
                    // The call may still return without trying, because the backoff deadline can
                    // lie in the future.
                    await TryConnectAndEnrollAsync(identity, stoppingToken).ConfigureAwait(false);
                }

                await PublishHeartbeatAsync(identity, stoppingToken).ConfigureAwait(false);
                // TickAsync may yield an acknowledgement; it is sent, or queued when offline,
                // before the pending queue is flushed so it goes out on the same tick if
                // connected.
                var managedAck = await _managedPolicy.TickAsync(stoppingToken).ConfigureAwait(false);
                if (managedAck is not null) await SendPolicyAckAsync(managedAck, stoppingToken).ConfigureAwait(false);
                await FlushPendingAcksAsync(stoppingToken).ConfigureAwait(false);
                await FlushBackfillAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Agent stopping gracefully. NodeId={NodeId}", identity.NodeId);
        }
        finally
        {
            // Stops any capture still running before disposal so its summary can be logged. The
            // transport is disposed last, after the loop has exited.
            if (_capture.IsRunning)
            {
                _logger.LogInformation("Capture stopped with the agent: {Summary}", _capture.Stop().Message);
            }

            _capture.Dispose();
            if (_transport is not null)
            {
                await _transport.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Loads the existing node identity or creates one on first execution.
    /// </summary>
    private async Task<NodeIdentity> LoadIdentityAsync(CancellationToken cancellationToken)
    {
        // The identity file sits next to the executable, not in the data directories used by the
        // other stores.
        var identityPath = Path.Combine(AppContext.BaseDirectory, "node-identity.json");

        if (File.Exists(identityPath))
        {
            try
            {
                await using var stream = File.OpenRead(identityPath);
                // A missing, corrupt or unreadable file falls through to creating a new identity.
                // The server then sees a new node id.
                var existing = await JsonSerializer.DeserializeAsync<NodeIdentity>(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                if (existing is not null)
                {
                    // Returns a copy with a refreshed LastSeenUtc; the file itself is not
                    // rewritten on this path.
                    return existing with { LastSeenUtc = DateTimeOffset.UtcNow };
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Unable to read node identity. A new identity will be generated.");
            }
        }

        var created = new NodeIdentity
        {
            NodeId = Guid.CreateVersion7(),
            Hostname = Environment.MachineName,
            AgentVersion = typeof(Worker).Assembly.GetName().Version?.ToString() ?? "0.1.0",
            OperatingSystem = Environment.OSVersion.VersionString,
            FirstSeenUtc = DateTimeOffset.UtcNow,
            LastSeenUtc = DateTimeOffset.UtcNow
        };

        await SaveIdentityAsync(identityPath, created, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Created node identity. NodeId={NodeId}", created.NodeId);

        return created;
    }

    /// <summary>
    /// Persists node identity to local storage.
    /// </summary>
    private async Task SaveIdentityAsync(string path, NodeIdentity identity, CancellationToken cancellationToken)
    {
        // File.Create truncates an existing file, so a new identity replaces any unreadable one on
        // disk.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, identity, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects a safe telemetry snapshot.
    /// </summary>
    private async Task PublishHeartbeatAsync(NodeIdentity identity, CancellationToken cancellationToken)
    {
        // A failed adapter collection does not stop the heartbeat: it reports zero active adapters
        // and MonitoringActive false.
        var adapterResult = await _adapters.CollectAsync(cancellationToken).ConfigureAwait(false);
        var activeCount = adapterResult.IsSuccess
            ? adapterResult.Value.Count(a => a.Status == OperationalStatus.Up)
            : 0;

        // This JSON copy is buffered on every tick, online or not. It is later replayed through
        // backfill even when the live protobuf heartbeat below also succeeds.
        var payload = JsonSerializer.Serialize(new
        {
            type = "heartbeat",
            identity.NodeId,
            TimestampUtc = DateTimeOffset.UtcNow,
            ActiveAdapters = activeCount,
            MonitoringActive = adapterResult.IsSuccess
        });

        var buffered = await _heartbeatBuffer.EnqueueAsync(payload, cancellationToken).ConfigureAwait(false);
        // The connection flag is read after buffering, so the status reflects the transport state
        // at this moment.
        var online = _transport?.IsConnected == true;
        _agentStatus.Update(current => current with
        {
            Connected = online,
            LastSyncUtc = online ? DateTimeOffset.UtcNow : current.LastSyncUtc
        });

        // Tamper events are only buffered and logged here. They reach the server through backfill,
        // not through a live send.
        foreach (var tamper in _tamperMonitor.Check())
        {
            var tamperPayload = JsonSerializer.Serialize(new
            {
                type = "tamper_event",
                identity.NodeId,
                TamperType = tamper.Type,
                tamper.Description,
                tamper.DetectedAtUtc,
                tamper.Critical
            });
            await _heartbeatBuffer.EnqueueAsync(tamperPayload, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning("Tamper event detected. Type={Type} Description={Description}", tamper.Type, tamper.Description);
        }

        // The live heartbeat and flow telemetry are skipped entirely while offline; only the
        // buffered JSON is kept for later.
        if (_transport is not null && _transport.IsConnected)
        {
            var heartbeat = new Heartbeat
            {
                NodeId = identity.NodeId.ToString("D"),
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ActiveAdapters = (uint)activeCount,
                MonitoringActive = adapterResult.IsSuccess,
                PolicyVersion = _activePolicyVersion
            };
            var heartbeatSent = await _transport.SendAsync(MessageType.Heartbeat, heartbeat, cancellationToken).ConfigureAwait(false);
            // A failed live send is only logged at debug level, because the buffered copy will
            // still be replayed.
            if (!heartbeatSent.IsSuccess)
            {
                _logger.LogDebug("Heartbeat transport send failed: {Error}", heartbeatSent.Error.Message);
            }
            await PublishFlowTelemetryAsync(identity, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Agent heartbeat. NodeId={NodeId} TimestampUtc={TimestampUtc} ActiveAdapters={ActiveAdapters} MonitoringActive={MonitoringActive}",
            identity.NodeId,
            DateTimeOffset.UtcNow,
            activeCount,
            adapterResult.IsSuccess);

        // Buffer failure is reported after the heartbeat is sent, so losing the local copy never
        // blocks the live send.
        if (!buffered.IsSuccess)
        {
            _logger.LogWarning("Unable to buffer heartbeat: {Error}", buffered.Error.Message);
        }
    }

    /// <summary>
    /// Creates the local agent heartbeat buffer.
    /// </summary>
    private static HeartbeatBufferRepository CreateHeartbeatBuffer()
    {
        // Unlike the other data paths, this one uses the per-user local application data folder.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "CalvoVan",
            "Agent");
        var database = new LocalDatabase(Path.Combine(directory, "agent-buffer.db"));
        return new HeartbeatBufferRepository(database);
    }

    /// <summary>
    /// Initializes the local agent heartbeat buffer.
    /// </summary>
    private async Task InitializeBufferAsync(CancellationToken cancellationToken)
    {
        // Must run before anything is enqueued; ExecuteAsync calls it before the first connection
        // and heartbeat.
        await _heartbeatBuffer.InitializeAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts to connect to the telemetry server and send an initial enrollment hello message.
    /// Connection failures are expected while the Server is unavailable and are retried on future heartbeats.
    /// </summary>
    private async Task TryConnectAndEnrollAsync(NodeIdentity identity, CancellationToken cancellationToken)
    {
        // Returns when no transport is configured or it is already connected, so calling this on
        // every tick is harmless.
        if (_transport is null || _transport.IsConnected)
        {
            return;
        }

        // Honors the backoff deadline. Ticks that fall before it skip the attempt without counting
        // another failure.
        if (DateTimeOffset.UtcNow < _nextConnectionAttemptUtc)
        {
            return;
        }

        Result connectResult = await _transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
        if (!connectResult.IsSuccess)
        {
            _connectionFailures++;
            _keyRefusals = connectResult.Error.Code == "WSS_UNAUTHORIZED" ? _keyRefusals + 1 : 0;
            // Delay is 5 seconds times two to the power of the failure count minus one, with the
            // exponent capped at 6 and the result capped at 300 seconds. Failures 1 through 6 give
            // 5, 10, 20, 40, 80 and 160 seconds, and the seventh would give 320, which is capped
            // to 300.
            var delaySeconds = Math.Min(300, 5 * Math.Pow(2, Math.Min(_connectionFailures - 1, 6)));
            _nextConnectionAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
            _logger.LogDebug("Telemetry server is unavailable: {Error}", connectResult.Error.Message);
            // Rolls back only after three consecutive unauthorized refusals within 15 minutes of a
            // rotation, and only if the store reports a successful rollback. Older rotations are
            // never undone here.
            if (_keyRefusals >= 3 && _credentials.RotatedAtUtc is DateTimeOffset rotatedAt
                && DateTimeOffset.UtcNow - rotatedAt < TimeSpan.FromMinutes(15)
                && _credentials.Rollback(DateTimeOffset.UtcNow))
            {
                _transport.ApiKey = _credentials.Current(_serverApiKey);
                _connectionFailures = 0;
                _keyRefusals = 0;
                // Clears the backoff so the previous key is tried on the very next tick instead of
                // after the delay.
                _nextConnectionAttemptUtc = DateTimeOffset.UtcNow;
                _logger.LogWarning("The new server key was not accepted; the previous key is used again.");
            }
            return;
        }
        // A successful connect clears both counters, so a later failure starts again at the
        // 5-second delay.
        _connectionFailures = 0;
        _keyRefusals = 0;
        _nextConnectionAttemptUtc = DateTimeOffset.UtcNow;

        var hello = new Hello
        {
            NodeId = identity.NodeId.ToString("D"),
            Hostname = identity.Hostname,
            AgentVersion = identity.AgentVersion,
            OperatingSystem = identity.OperatingSystem,
            EnrollmentToken = _enrollmentToken,
            Site = _configuration["Agent:Site"] ?? string.Empty
        };

        var sendResult = await _transport.SendAsync(MessageType.Hello, hello, cancellationToken).ConfigureAwait(false);
        if (!sendResult.IsSuccess)
        {
            _logger.LogWarning("Agent enrollment message failed: {Error}", sendResult.Error.Message);
            // If the hello fails, nothing is flushed and the receive loop is not started on this
            // attempt.
            return;
        }

        _logger.LogInformation("Agent connected to telemetry server. NodeId={NodeId}", identity.NodeId);
        // Pending acknowledgements are flushed before the status is marked connected and before
        // backfill, so policy results reach the server first.
        await FlushPendingAcksAsync(cancellationToken).ConfigureAwait(false);
        _agentStatus.Update(current => current with
        {
            Connected = true,
            LastSyncUtc = DateTimeOffset.UtcNow
        });
        await FlushBackfillAsync(cancellationToken).ConfigureAwait(false);

        // Starts the receive loop only if none exists or the previous one has ended, for example
        // after a receive error on a dropped connection.
        if (_receiveTask is null || _receiveTask.IsCompleted)
        {
            // Is not awaited: the loop runs concurrently with the timer loop and shares the host
            // cancellation token.
            _receiveTask = ReceiveServerMessagesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Flushes unacknowledged heartbeat payloads after reconnecting and on each heartbeat. Successful acknowledgements
    /// advance the local cursor so laptops can catch up across reboots and VPN interruptions.
    /// </summary>
    private async Task FlushBackfillAsync(CancellationToken cancellationToken)
    {
        if (_transport is null || !_transport.IsConnected)
        {
            return;
        }

        // Replays at most 100 buffered payloads per call. A longer backlog drains over several
        // ticks or reconnects.
        var pending = await _heartbeatBuffer.GetPendingAsync(100, cancellationToken).ConfigureAwait(false);
        if (!pending.IsSuccess || pending.Value.Count == 0)
        {
            return;
        }

        // The batch claims coverage through the sequence of the last item returned, and that same
        // sequence is acknowledged locally on success.
        var batch = new BackfillBatch { ThroughSequence = (ulong)pending.Value[^1].Sequence };
        foreach (var item in pending.Value)
        {
            batch.Items.Add(new BackfillItem { LocalSequence = (ulong)item.Sequence, CreatedAtUnixMs = item.CreatedAtUtc.ToUnixTimeMilliseconds(), PayloadJson = item.Payload });
        }

        // Waits for a server acknowledgement rather than a plain send, so the local cursor only
        // advances once the server confirms receipt.
        var ack = await _transport.SendAndWaitForAckAsync(MessageType.BackfillBatch, batch, cancellationToken).ConfigureAwait(false);
        if (ack.IsSuccess)
        {
            // Acknowledges through the last sequence, so the next call fetches only newer items.
            // For example, items 41 to 140 acknowledged means the next batch starts after 140.
            await _heartbeatBuffer.AcknowledgeAsync(pending.Value[^1].Sequence, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Agent backfill acknowledged through sequence {Sequence}.", pending.Value[^1].Sequence);
        }
        else
        {
            // Nothing is acknowledged on failure, so the same items are resent on the next
            // attempt.
            _logger.LogDebug("Agent backfill was not acknowledged: {Error}", ack.Error.Message);
        }
    }

    /// <summary>
    /// Reads server messages until the connection drops, cancellation is requested, or a receive
    /// fails. Message types other than a policy update or a diagnostic request are ignored.
    /// </summary>
    private async Task ReceiveServerMessagesAsync(CancellationToken cancellationToken)
    {
        if (_transport is null) return;
        while (_transport.IsConnected && !cancellationToken.IsCancellationRequested)
        {
            var received = await _transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            if (!received.IsSuccess)
            {
                // A receive error ends the loop; TryConnectAndEnrollAsync starts a new one after
                // the next successful connect.
                _logger.LogDebug("Server receive loop stopped: {Error}", received.Error.Message);
                return;
            }

            try
            {
                switch (received.Value.MessageType)
                {
                    case MessageType.PolicyUpdate:
                        await ApplyPolicyUpdateAsync(received.Value, cancellationToken).ConfigureAwait(false);
                        break;
                    case MessageType.RunDiagnostic:
                        await ExecuteDiagnosticAsync(received.Value, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Errors while handling one message are logged and the loop keeps reading, so a
                // bad payload does not stop command handling.
                _logger.LogWarning(exception, "Unable to process Server message {MessageType}.", received.Value.MessageType);
            }
        }
    }

    private async Task ApplyPolicyUpdateAsync(Envelope envelope, CancellationToken cancellationToken)
    {
        // The payload is parsed as a protobuf PolicyUpdate; a parse failure throws into the
        // receive loop's handler.
        var update = PolicyUpdate.Parser.ParseFrom(envelope.Payload.Span);
        var ack = await _managedPolicy.ApplyAsync(update.PolicyId, update.Version, update.Checksum,
            update.PolicyJson.Memory, cancellationToken).ConfigureAwait(false);
        if (ack.Applied)
        {
            // The active version and stored state change only when the managed service reports the
            // policy as applied.
            _activePolicyVersion = update.Version;
            await _policyStore.SaveAsync(new AgentPolicyState(update.Version, update.Checksum, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
            _agentStatus.Update(current => current with
            {
                ActivePolicy = update.Version,
                LastSyncUtc = DateTimeOffset.UtcNow
            });
            _logger.LogInformation("Policy applied. PolicyId={PolicyId} Version={Version} Rules={Rules} Backend={Backend}",
                update.PolicyId, update.Version, ack.RulesApplied, ack.Backend);
        }
        else
        {
            _logger.LogWarning("Policy rejected. PolicyId={PolicyId} Version={Version} Error={Error}",
                update.PolicyId, update.Version, ack.Error);
        }
        // An acknowledgement is sent for both applied and rejected policies, so the server always
        // learns the outcome.
        await SendPolicyAckAsync(ack, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendPolicyAckAsync(PolicyAck ack, CancellationToken cancellationToken)
    {
        // A JSON copy of every acknowledgement is buffered first, so it also reaches the server
        // through backfill.
        var payload = JsonSerializer.Serialize(new
        {
            type = "policy_ack", ack.PolicyId, ack.Version, ack.Applied, ack.Error, ack.RulesApplied, ObservedAtUtc = DateTimeOffset.UtcNow
        });
        await _heartbeatBuffer.EnqueueAsync(payload, cancellationToken).ConfigureAwait(false);
        if (_transport is not null && _transport.IsConnected)
        {
            var sent = await _transport.SendAsync(MessageType.PolicyAck, ack, cancellationToken).ConfigureAwait(false);
            // Returns only after a successful live send; offline or failed sends fall through to
            // the pending list.
            if (sent.IsSuccess) return;
        }
        // Locked because both the timer loop and the receive loop can reach this list.
        lock (_pendingAcks) _pendingAcks.Add(ack);
    }

    private async Task FlushPendingAcksAsync(CancellationToken cancellationToken)
    {
        if (_transport is null || !_transport.IsConnected) return;
        PolicyAck[] pending;
        // Takes a snapshot and clears the list under the lock, then sends outside it so network
        // waits never hold the lock.
        lock (_pendingAcks)
        {
            pending = _pendingAcks.ToArray();
            _pendingAcks.Clear();
        }
        foreach (var ack in pending)
        {
            var sent = await _transport.SendAsync(MessageType.PolicyAck, ack, cancellationToken).ConfigureAwait(false);
            // A failed acknowledgement goes back on the list for the next flush. Acknowledgements
            // added during the flush are kept as well.
            if (!sent.IsSuccess) { lock (_pendingAcks) _pendingAcks.Add(ack); }
        }
    }

    /// <summary>
    /// Picks the enforcement backend from configuration and keeps its state in the same local
    /// application data folder as the heartbeat buffer.
    /// </summary>
    private readonly ManagedPolicyService _managedPolicy = new(
        ManagedPolicyService.CreateBackend(configuration["Agent:Enforcement"], configuration.GetValue<bool>("Agent:PersistentRules")),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalvoVan", "Agent"));
    private readonly List<PolicyAck> _pendingAcks = new();

    private async Task ExecuteDiagnosticAsync(Envelope envelope, CancellationToken cancellationToken)
    {
        // Commands are ignored while offline, because the result could not be sent back anyway.
        if (_transport is null || !_transport.IsConnected)
        {
            return;
        }

        var request = RunDiagnostic.Parser.ParseFrom(envelope.Payload.Span);
        // These defaults remain when the diagnostic name matches no case, so an unknown command
        // reports failure with this summary.
        var summary = "Unsupported diagnostic.";
        var succeeded = false;
        try
        {
            // Matching is case-insensitive; for example, "PING" and "ping" select the same case.
            switch (request.Diagnostic.ToLowerInvariant())
            {
                case "ping":
                    var ping = await new PingService().RunAsync(new PingOptionsRequest(request.Target, 3, 4000, 32), cancellationToken).ConfigureAwait(false);
                    succeeded = ping.IsSuccess;
                    summary = ping.IsSuccess ? $"Ping received {ping.Value.Received}/{ping.Value.Sent}, loss {ping.Value.LossPercent:F0}%" : ping.Error.Message;
                    break;
                case "dns":
                    var dns = await new DnsLookupService().RunAsync(request.Target, cancellationToken).ConfigureAwait(false);
                    succeeded = dns.IsSuccess;
                    summary = dns.IsSuccess ? $"DNS returned {dns.Value.Entries.Count} records" : dns.Error.Message;
                    break;
                case "mtr":
                    var mtr = await new MtrService().RunAsync(new MtrOptions(request.Target, 5, 20, 2_000), cancellationToken).ConfigureAwait(false);
                    succeeded = mtr.IsSuccess;
                    summary = mtr.IsSuccess ? string.Join("; ", mtr.Value.Hops.Select(h => $"{h.Hop}:{h.Address ?? "*"} loss {h.LossPercent:F0}% avg {h.AverageMs?.ToString("F1") ?? "-"}ms")) : mtr.Error.Message;
                    break;
                case "tls":
                case "http_tls":
                    var tls = await new TlsDiagnosticService().CheckAsync(request.Target, 443, cancellationToken).ConfigureAwait(false);
                    succeeded = tls.IsSuccess;
                    summary = tls.IsSuccess ? $"{tls.Value.Protocol}, {tls.Value.CertificateSubject}, expires {tls.Value.CertificateNotAfter:u}" : tls.Error.Message;
                    break;
                case "http":
                    // A malformed target makes the Uri constructor throw; the catch below turns
                    // that into the summary.
                    var http = await new HttpDiagnosticService().GetAsync(new Uri(request.Target), cancellationToken).ConfigureAwait(false);
                    succeeded = http.IsSuccess;
                    summary = http.IsSuccess ? $"HTTP {http.Value.StatusCode} in {http.Value.TotalMs:F0} ms" : http.Error.Message;
                    break;
                case "route_snapshot":
                    var routes = new RouteTableService().GetRoutes();
                    succeeded = routes.IsSuccess;
                    // Each route is reduced to a single text segment, and all segments are joined
                    // into one summary string.
                    summary = routes.IsSuccess ? string.Join("; ", routes.Value.Select(r => $"{r.Destination}/{r.NetMask} via {r.Gateway} if{r.InterfaceIndex} m{r.Metric}")) : routes.Error.Message;
                    break;
                case "refresh_policy":
                    succeeded = true;
                    // Only reports the current version; it does not fetch or apply a new policy.
                    summary = "Active policy version " + _activePolicyVersion + ".";
                    break;
                case "collect_support_bundle":
                    succeeded = true; summary = $"Agent {typeof(Worker).Assembly.GetName().Version}; OS {Environment.OSVersion}; host {Environment.MachineName}; policy {_activePolicyVersion}; buffer {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalvoVan", "Agent", "agent-buffer.db")}.";
                    break;
                case "start_capture":
                    (succeeded, summary) = _capture.Start(request.Target);
                    break;
                case "stop_capture":
                    (succeeded, summary) = _capture.Stop();
                    break;
                case "rotate_credentials":
                    succeeded = _credentials.Rotate(request.Target, _serverApiKey, DateTimeOffset.UtcNow);
                    // Rotate returns false when the store rejects the new key, and this summary is
                    // then sent as the result.
                    summary = succeeded ? "The new key is stored; the Agent reconnects with it." : "The key was refused: it must be 16-256 visible characters.";
                    if (succeeded && _transport is not null)
                    {
                        _transport.ApiKey = _credentials.Current(_serverApiKey);
                        // The connection is closed only after the result is sent, so the server
                        // receives the reply on the current connection.
                        _reconnectRequested = true;
                    }
                    break;
                case "install_update":
                    (succeeded, summary) = await _updates.StageAsync(request.Target, cancellationToken).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception exception) { summary = exception.Message; }

        await _transport.SendAsync(MessageType.DiagnosticResult, new DiagnosticResult
        {
            CommandId = request.CommandId,
            Succeeded = succeeded,
            Summary = summary,
            CompletedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, cancellationToken).ConfigureAwait(false);
        // The command result is also buffered as JSON for backfill, independent of whether the
        // live send succeeded.
        await _heartbeatBuffer.EnqueueAsync(JsonSerializer.Serialize(new { type = "diagnostic_result", request.CommandId, succeeded, summary }), cancellationToken).ConfigureAwait(false);
        if (_reconnectRequested && _transport is not null)
        {
            // Clearing the flag before closing means one rotation causes exactly one close. The
            // timer loop then reconnects with the new key once it sees the transport disconnected.
            _reconnectRequested = false;
            await _transport.CloseAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task PublishFlowTelemetryAsync(NodeIdentity identity, CancellationToken cancellationToken)
    {
        // A failed connection-table read skips flow telemetry for this tick without any log.
        var connections = _connections.GetTcpConnections();
        if (!connections.IsSuccess) return;
        var batch = new FlowBatch();
        // Skips entries with no remote port, which excludes listening sockets, and caps the batch
        // at 250 flows.
        foreach (var connection in connections.Value.Where(c => c.RemotePort != 0).Take(250))
        {
            batch.Flows.Add(new FlowRecord
            {
                FlowId = Guid.CreateVersion7().ToString("D"),
                NodeId = identity.NodeId.ToString("D"),
                StartedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                LocalIp = connection.LocalIp,
                LocalPort = (uint)Math.Max(0, connection.LocalPort),
                RemoteIp = connection.RemoteIp,
                RemotePort = (uint)Math.Max(0, connection.RemotePort),
                ProcessName = connection.ProcessName ?? string.Empty,
                ProcessId = (uint)Math.Max(0, connection.ProcessId),
                State = (uint)connection.State
            });
        }

        // An empty batch is neither buffered nor sent.
        if (batch.Flows.Count == 0) return;
        // Only a count is buffered locally; the individual flow records are sent live and are not
        // replayed through backfill.
        var flowPayload = JsonSerializer.Serialize(new
        {
            type = "flow_batch",
            identity.NodeId,
            TimestampUtc = DateTimeOffset.UtcNow,
            FlowCount = batch.Flows.Count
        });
        await _heartbeatBuffer.EnqueueAsync(flowPayload, cancellationToken).ConfigureAwait(false);

        if (_transport is not null && _transport.IsConnected)
        {
            var flowSent = await _transport.SendAsync(MessageType.FlowBatch, batch, cancellationToken).ConfigureAwait(false);
            if (!flowSent.IsSuccess)
            {
                _logger.LogDebug("Flow batch transport send failed: {Error}", flowSent.Error.Message);
            }
        }
    }

    /// <summary>
    /// Creates the outbound-only WSS transport only when a ws:// or wss:// endpoint is configured.
    /// </summary>
    private static WssTelemetryClient? CreateTransport(IConfiguration configuration)
    {
        var endpoint = configuration["Agent:ServerUrl"];
        // Any URL that is not absolute or not ws or wss yields no transport. For example, an https
        // URL leaves the agent buffering offline only.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
        {
            return null;
        }

        return new WssTelemetryClient(new WssTelemetryOptions
        {
            Endpoint = uri,
            ApiKey = configuration["Agent:ServerApiKey"],
            ClientCertificate = LoadClientCertificate(configuration),
            ServerAuthority = LoadServerAuthority(configuration)
        });
    }

    private static X509Certificate2? LoadServerAuthority(IConfiguration configuration)
    {
        var path = configuration["Agent:ServerCaFile"];
        // Returns no authority when the path is unset or the file is missing, so a misconfigured
        // path does not stop startup.
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? null
            : X509CertificateLoader.LoadCertificateFromFile(path);
    }

    /// <summary>
    /// Loads the enrolled client certificate when configured. Certificate and key material
    /// remain local to the endpoint and are never part of heartbeat or telemetry payloads.
    /// </summary>
    private static X509Certificate2? LoadClientCertificate(IConfiguration configuration)
    {
        var certificatePath = configuration["Agent:ClientCertificate:File"];
        if (string.IsNullOrWhiteSpace(certificatePath) || !File.Exists(certificatePath))
        {
            return null;
        }

        // Loads a PKCS#12 file with the configured password, which may be null when none is set.
        return X509CertificateLoader.LoadPkcs12FromFile(
            certificatePath,
            configuration["Agent:ClientCertificate:Password"],
            X509KeyStorageFlags.DefaultKeySet);
    }

    private static string? LoadPublicKey(IConfiguration configuration)
    {
        var value = configuration["Agent:UpdatePublicKey"];
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A value containing the PEM header is used as the key itself; any other value is treated
        // as a file path. A path that does not exist gives null.
        if (value.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal)) return value;
        return File.Exists(value) ? File.ReadAllText(value) : null;
    }
}
