/*
 * Persists network flows in the SQLite flows table and reads them back. AddAsync writes a whole
 * flow, UpdateBytesAsync and CloseAsync change counters and end state in place, the query methods
 * and CountAsync select by start time, and DeleteOlderThanAsync prunes old rows. Each call opens
 * and disposes its own connection from the shared LocalDatabase, so the methods share no other
 * state and need no call order. Timestamps are always written as UTC round-trip strings of fixed
 * width, so SQL compares them as text in chronological order.
 */
using Microsoft.Data.Sqlite;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Core.Results;
using CalvoVan.Storage.Analysis;
using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Repositories;

public sealed class FlowHistoryRepository
{
    private readonly LocalDatabase _database;

    public FlowHistoryRepository(LocalDatabase database)
    {
        _database = database;
    }

    public async Task<Result> AddAsync(Flow flow, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // INSERT OR REPLACE lets the same flow be written again, replacing any row that
            // clashes with a uniqueness constraint instead of failing.
            command.CommandText = """
                INSERT OR REPLACE INTO flows (
                    flow_id, node_id, started_at_utc, ended_at_utc, direction,
                    local_ip, local_port, remote_ip, remote_port, transport,
                    application_protocol, process_id, process_name, process_path,
                    remote_domain, bytes_sent, bytes_received, state
                ) VALUES (
                    $flow_id, $node_id, $started_at_utc, $ended_at_utc, $direction,
                    $local_ip, $local_port, $remote_ip, $remote_port, $transport,
                    $application_protocol, $process_id, $process_name, $process_path,
                    $remote_domain, $bytes_sent, $bytes_received, $state
                );
                """;

            // Every placeholder in the statement above is filled by AddParameters, so the column
            // list here and the parameter names there must stay in step.
            AddParameters(command, flow);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure("FLOW_STORE_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Returns the newest flows first, optionally only those started at or after sinceUtc.
    /// </summary>
    public async Task<Result<IReadOnlyList<Flow>>> GetRecentAsync(
        int limit = 100,
        DateTimeOffset? sinceUtc = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // The NULL test in the WHERE clause lets one statement serve both cases: with sinceUtc
            // null every row qualifies.
            command.CommandText = """
                SELECT flow_id, node_id, started_at_utc, ended_at_utc, direction,
                       local_ip, local_port, remote_ip, remote_port, transport,
                       application_protocol, process_id, process_name, process_path,
                       remote_domain, bytes_sent, bytes_received, state
                FROM flows
                WHERE ($since_utc IS NULL OR started_at_utc >= $since_utc)
                ORDER BY started_at_utc DESC
                LIMIT $limit;
                """;

            command.Parameters.AddWithValue(
                "$since_utc",
                sinceUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);
            // Clamping keeps the row count between 1 and 10,000: a limit of 0 or below asks for
            // one row, and 50,000 is cut to 10,000.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 10_000));

            var flows = new List<Flow>();

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // ReadFlow reads columns by position, so it depends on this SELECT listing them in
                // exactly this order.
                flows.Add(ReadFlow(reader));
            }

            return Result<IReadOnlyList<Flow>>.Success(flows);
        }
        catch (Exception ex)
        {
            return Result<IReadOnlyList<Flow>>.Failure("FLOW_QUERY_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Counts flows started at or after sinceUtc, or all flows when it is null, using the same
    /// filter as GetRecentAsync.
    /// </summary>
    public async Task<Result<long>> CountAsync(
        DateTimeOffset? sinceUtc = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*) FROM flows WHERE ($since_utc IS NULL OR started_at_utc >= $since_utc);
                """;
            command.Parameters.AddWithValue(
                "$since_utc",
                sinceUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);

            var count = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Convert.ToInt64 turns the boxed scalar from COUNT(*) into a long.
            return Result<long>.Success(Convert.ToInt64(count));
        }
        catch (Exception ex)
        {
            return Result<long>.Failure("FLOW_COUNT_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Returns flows whose lifetime overlaps the window from fromUtc up to toUtc, oldest start
    /// first. A flow overlaps when it started before toUtc and either is still open or ended at or
    /// after fromUtc; for a window of 10:00 to 11:00, a flow from 09:30 to 10:15 and an open flow
    /// started at 09:50 qualify, while one from 09:00 to 09:50 does not.
    /// </summary>
    public async Task<Result<IReadOnlyList<Flow>>> GetBetweenAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit = 50_000,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT flow_id, node_id, started_at_utc, ended_at_utc, direction,
                       local_ip, local_port, remote_ip, remote_port, transport,
                       application_protocol, process_id, process_name, process_path,
                       remote_domain, bytes_sent, bytes_received, state
                FROM flows
                WHERE started_at_utc < $to AND (ended_at_utc IS NULL OR ended_at_utc >= $from) AND started_at_utc >= $earliest
                ORDER BY started_at_utc
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$from", fromUtc.UtcDateTime.ToString("O"));
            command.Parameters.AddWithValue("$to", toUtc.UtcDateTime.ToString("O"));
            // Flows that started earlier than fromUtc minus HistoryAnalysis.MaxOpenAge are left
            // out even when still open, which also gives the query a lower bound on
            // started_at_utc.
            command.Parameters.AddWithValue(
                "$earliest",
                (fromUtc - HistoryAnalysis.MaxOpenAge).UtcDateTime.ToString("O"));
            // The limit is clamped to between 1 and 200,000 rows; the default of 50,000 passes
            // unchanged.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200_000));

            var flows = new List<Flow>();

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                flows.Add(ReadFlow(reader));
            }

            return Result<IReadOnlyList<Flow>>.Success(flows);
        }
        catch (Exception ex)
        {
            return Result<IReadOnlyList<Flow>>.Failure("FLOW_QUERY_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Deletes by start time only, so a flow that began before the threshold is removed even if it
    /// is still open or ended after it; the result is the number of rows removed.
    /// </summary>
    public async Task<Result<int>> DeleteOlderThanAsync(
        DateTimeOffset thresholdUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM flows WHERE started_at_utc < $threshold;";
            command.Parameters.AddWithValue("$threshold", thresholdUtc.UtcDateTime.ToString("O"));

            var deleted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result<int>.Success(deleted);
        }
        catch (Exception ex)
        {
            return Result<int>.Failure("FLOW_RETENTION_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Overwrites both byte counters with the given totals rather than adding to them; an unknown
    /// flowId changes no row and still reports success.
    /// </summary>
    public async Task<Result> UpdateBytesAsync(
        Guid flowId,
        long bytesSent,
        long bytesReceived,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = "UPDATE flows SET bytes_sent = $sent, bytes_received = $received WHERE flow_id = $flow_id;";
            command.Parameters.AddWithValue("$flow_id", flowId.ToString("D"));
            command.Parameters.AddWithValue("$sent", bytesSent);
            command.Parameters.AddWithValue("$received", bytesReceived);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure("FLOW_BYTES_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Only a flow whose ended_at_utc is still NULL is updated, so the first close wins. Later
    /// calls leave the stored end time and state unchanged while still returning success.
    /// </summary>
    public async Task<Result> CloseAsync(
        Guid flowId,
        DateTimeOffset endedAtUtc,
        FlowState state = FlowState.Closed,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE flows
                SET ended_at_utc = $ended_at_utc, state = $state
                WHERE flow_id = $flow_id AND ended_at_utc IS NULL;
                """;
            command.Parameters.AddWithValue("$flow_id", flowId.ToString("D"));
            command.Parameters.AddWithValue("$ended_at_utc", endedAtUtc.UtcDateTime.ToString("O"));
            // Enums are stored as their integer values here and in AddParameters, and cast back in
            // ReadFlow, so renumbering enum members changes how stored rows are read.
            command.Parameters.AddWithValue("$state", (int)state);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure("FLOW_CLOSE_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Binds every flow field to its placeholder, turning null optional values into SQL NULL
    /// through DBNull.Value and enums into integers.
    /// </summary>
    private static void AddParameters(SqliteCommand command, Flow flow)
    {
        command.Parameters.AddWithValue("$flow_id", flow.FlowId.ToString("D"));
        command.Parameters.AddWithValue("$node_id", flow.NodeId.ToString("D"));
        command.Parameters.AddWithValue("$started_at_utc", flow.StartedAtUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue(
            "$ended_at_utc",
            flow.EndedAtUtc?.UtcDateTime.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$direction", (int)flow.Direction);
        command.Parameters.AddWithValue("$local_ip", flow.LocalIp);
        command.Parameters.AddWithValue("$local_port", flow.LocalPort);
        command.Parameters.AddWithValue("$remote_ip", flow.RemoteIp);
        command.Parameters.AddWithValue("$remote_port", flow.RemotePort);
        command.Parameters.AddWithValue("$transport", (int)flow.Transport);
        command.Parameters.AddWithValue("$application_protocol", flow.ApplicationProtocol ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$process_id", flow.ProcessId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$process_name", flow.ProcessName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$process_path", flow.ProcessPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$remote_domain", flow.RemoteDomain ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$bytes_sent", flow.BytesSent);
        command.Parameters.AddWithValue("$bytes_received", flow.BytesReceived);
        command.Parameters.AddWithValue("$state", (int)flow.State);
    }

    /// <summary>
    /// Builds a Flow from a row shaped like the SELECT in the query methods. It reads columns by
    /// ordinal, maps NULL back to null for optional fields, and parses the stored UTC strings into
    /// DateTimeOffset values with a zero offset. A malformed GUID or timestamp throws, and the
    /// calling method turns that into a failed Result.
    /// </summary>
    private static Flow ReadFlow(SqliteDataReader reader)
    {
        return new Flow
        {
            FlowId = Guid.Parse(reader.GetString(0)),
            NodeId = Guid.Parse(reader.GetString(1)),
            StartedAtUtc = DateTimeOffset.Parse(reader.GetString(2)),
            EndedAtUtc = reader.IsDBNull(3) ? null : DateTimeOffset.Parse(reader.GetString(3)),
            Direction = (Direction)reader.GetInt32(4),
            LocalIp = reader.GetString(5),
            LocalPort = reader.GetInt32(6),
            RemoteIp = reader.GetString(7),
            RemotePort = reader.GetInt32(8),
            Transport = (TransportProtocol)reader.GetInt32(9),
            ApplicationProtocol = reader.IsDBNull(10) ? null : reader.GetString(10),
            ProcessId = reader.IsDBNull(11) ? null : reader.GetInt32(11),
            ProcessName = reader.IsDBNull(12) ? null : reader.GetString(12),
            ProcessPath = reader.IsDBNull(13) ? null : reader.GetString(13),
            RemoteDomain = reader.IsDBNull(14) ? null : reader.GetString(14),
            BytesSent = reader.GetInt64(15),
            BytesReceived = reader.GetInt64(16),
            State = (FlowState)reader.GetInt32(17)
        };
    }
}
