using Microsoft.Data.Sqlite;
using CalvoVan.Core.Results;
using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Repositories;

/// <summary>Counts of rows removed by a privacy erasure operation.</summary>
public sealed record EraseResult(int Flows, int DnsEvents, int TrafficSamples)
{
    /// <summary>Gets the total number of removed rows across all tables.</summary>
    public int Total => Flows + DnsEvents + TrafficSamples;
}

/// <summary>
/// Wipes captured flows, DNS events and traffic samples from the local database in one
/// transaction. Passing a lower bound erases just that window; passing
/// <see langword="null"/> erases everything.
/// </summary>
public sealed class HistoryEraser
{
    private readonly LocalDatabase _database;

    /// <summary>Creates an eraser operating on the given database.</summary>
    public HistoryEraser(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>Erases captured history at or after the given instant (all of it when <see langword="null"/>).</summary>
    public async Task<Result<EraseResult>> EraseAsync(DateTimeOffset? sinceUtc, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            int flows = await DeleteAsync(connection, transaction, "flows", "started_at_utc", IsoOrNull(sinceUtc), cancellationToken).ConfigureAwait(false);
            int dns = await DeleteAsync(connection, transaction, "dns_events", "timestamp_utc", IsoOrNull(sinceUtc), cancellationToken).ConfigureAwait(false);
            int traffic = await DeleteAsync(connection, transaction, "traffic_samples", "bucket_utc", sinceUtc?.ToUnixTimeSeconds(), cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            return Result<EraseResult>.Success(new EraseResult(flows, dns, traffic));
        }
        catch (Exception exception)
        {
            return Result<EraseResult>.Failure("HISTORY_ERASE_FAILED", exception.Message);
        }
    }

    private static string? IsoOrNull(DateTimeOffset? value) => value?.UtcDateTime.ToString("O");

    private static async Task<int> DeleteAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string column, object? since, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = since is null ? $"DELETE FROM {table};" : $"DELETE FROM {table} WHERE {column} >= $since;";
        if (since is not null)
        {
            command.Parameters.AddWithValue("$since", since);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
