/*
 * Stores one DNS lookup event per call as a row in the dns_events table. Each call opens a fresh
 * SQLite connection from the shared LocalDatabase and disposes it when the insert finishes. Any
 * exception, cancellation included, comes back as a failed Result rather than being thrown.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CalvoVan.Core.Models;
using CalvoVan.Core.Results;
using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Repositories;

public sealed class DnsEventRepository
{
    private readonly LocalDatabase _database;

    public DnsEventRepository(LocalDatabase database)
    {
        _database = database;
    }

    public async Task<Result> AddAsync(DnsEvent dnsEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // INSERT OR REPLACE means a write that clashes with a uniqueness constraint on the
            // table overwrites the earlier row instead of failing.
            command.CommandText = """
                INSERT OR REPLACE INTO dns_events (
                    event_id, node_id, timestamp_utc, query_name, record_type,
                    resolver, response_addresses, rcode, response_time_ms
                ) VALUES (
                    $event_id, $node_id, $timestamp_utc, $query_name, $record_type,
                    $resolver, $response_addresses, $rcode, $response_time_ms
                );
                """;

            command.Parameters.AddWithValue("$event_id", dnsEvent.EventId.ToString("D"));
            command.Parameters.AddWithValue("$node_id", dnsEvent.NodeId.ToString("D"));
            // Converting to UTC before using the round-trip "O" format gives the same fixed-width
            // text whatever offset the caller's value carried.
            command.Parameters.AddWithValue("$timestamp_utc", dnsEvent.TimestampUtc.UtcDateTime.ToString("O"));
            command.Parameters.AddWithValue("$query_name", dnsEvent.QueryName);
            command.Parameters.AddWithValue("$record_type", dnsEvent.RecordType);
            command.Parameters.AddWithValue("$resolver", (object?)dnsEvent.Resolver ?? DBNull.Value);
            // The whole address collection is kept as one JSON text value, so anything reading the
            // column must deserialize it back.
            command.Parameters.AddWithValue(
                "$response_addresses",
                JsonSerializer.Serialize(dnsEvent.ResponseAddresses));
            command.Parameters.AddWithValue("$rcode", (object?)dnsEvent.Rcode ?? DBNull.Value);
            command.Parameters.AddWithValue("$response_time_ms", (object?)dnsEvent.ResponseTimeMs ?? DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return Result.Success();
        }
        catch (Exception ex)
        {
            // The exception message becomes the failure detail under a fixed code, so callers see
            // no exception type or stack.
            return Result.Failure("DNS_EVENT_STORE_FAILED", ex.Message);
        }
    }
}
