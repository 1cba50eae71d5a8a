/*
 * Keeps heartbeat payloads in a local SQLite table so they can be read back oldest first and
 * removed once handled. EnqueueAsync stores a payload stamped with the current UTC time and
 * returns the new row's id. GetPendingAsync reads a bounded batch of rows whose acknowledged
 * column is 0, in sequence order. AcknowledgeAsync deletes every row up to a given sequence. Each
 * method opens its own connection and turns any exception into a failed Result with its own code.
 * InitializeAsync forwards to the database's own initialization.
 */
using Microsoft.Data.Sqlite;
using CalvoVan.Core.Results;
using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Repositories;

public sealed record BufferedHeartbeat(long Sequence, DateTimeOffset CreatedAtUtc, string Payload);

public sealed class HeartbeatBufferRepository
{
    /// <summary>
    /// Only used to create connections; no connection is held between calls.
    /// </summary>
    private readonly LocalDatabase _database;

    public HeartbeatBufferRepository(LocalDatabase database)
    {
        _database = database;
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return _database.InitializeAsync(cancellationToken);
    }

    public async Task<Result<long>> EnqueueAsync(string payload, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // Both statements run on the same fresh connection, so last_insert_rowid() returns the
            // rowid of this insert, and ExecuteScalarAsync yields that single value.
            command.CommandText = "INSERT INTO heartbeat_buffer (created_at_utc, payload) VALUES ($created_at_utc, $payload); SELECT last_insert_rowid();";
            // The round-trip "O" format keeps full precision and a UTC marker, which
            // DateTimeOffset.Parse in GetPendingAsync reads back.
            command.Parameters.AddWithValue("$created_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            command.Parameters.AddWithValue("$payload", payload);
            object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return Result<long>.Success(Convert.ToInt64(value));
        }
        catch (Exception exception)
        {
            return Result<long>.Failure("HEARTBEAT_BUFFER_FAILED", exception.Message);
        }
    }

    public async Task<Result<IReadOnlyList<BufferedHeartbeat>>> GetPendingAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT sequence, created_at_utc, payload FROM heartbeat_buffer WHERE acknowledged = 0 ORDER BY sequence LIMIT $limit;";
            // Keeps the batch size between 1 and 1000: 0 or a negative value reads one row, and
            // 5000 reads 1000.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));

            List<BufferedHeartbeat> result = new();
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns are read by position, so they must stay in the SELECT order. Parsing the
                // "O" text written by EnqueueAsync gives an offset of zero.
                result.Add(new BufferedHeartbeat(
                    reader.GetInt64(0),
                    DateTimeOffset.Parse(reader.GetString(1)),
                    reader.GetString(2)));
            }

            return Result<IReadOnlyList<BufferedHeartbeat>>.Success(result);
        }
        catch (Exception exception)
        {
            return Result<IReadOnlyList<BufferedHeartbeat>>.Failure("HEARTBEAT_BUFFER_READ_FAILED", exception.Message);
        }
    }

    public async Task<Result> AcknowledgeAsync(long throughSequence, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // The bound is inclusive and covers rows that GetPendingAsync never returned. For
            // example, 42 removes every row with sequence up to and including 42. A bound that
            // matches nothing still succeeds.
            command.CommandText = "DELETE FROM heartbeat_buffer WHERE sequence <= $sequence;";
            command.Parameters.AddWithValue("$sequence", throughSequence);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception)
        {
            return Result.Failure("HEARTBEAT_BUFFER_ACK_FAILED", exception.Message);
        }
    }
}
