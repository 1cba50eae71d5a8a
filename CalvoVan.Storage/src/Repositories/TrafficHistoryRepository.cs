/*
 * Stores one pair of receive and send rates per group and time bucket, keyed by the bucket's Unix
 * seconds. Callers write samples with UpsertAsync, read a group's samples from a lower bound with
 * GetAsync, and prune old rows with DeleteOlderThanAsync. Each call opens its own connection and
 * maps any exception to a failed Result with its own code. Converting to whole seconds drops
 * sub-second parts, and values read back always carry a zero offset.
 */
using Microsoft.Data.Sqlite;
using CalvoVan.Core.Results;
using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Repositories;

/// <summary>A single downsampled traffic rate bucket.</summary>
public sealed record TrafficSample(DateTimeOffset BucketUtc, double ReceivedBytesPerSecond, double SentBytesPerSecond);

/// <summary>
/// Persists downsampled traffic samples per group in the local database. Samples are
/// only removed by explicit pruning.
/// </summary>
public sealed class TrafficHistoryRepository
{
    /// <summary>
    /// Only creates connections; each method opens and disposes its own.
    /// </summary>
    private readonly LocalDatabase _database;

    /// <summary>Creates a repository operating on the given database.</summary>
    public TrafficHistoryRepository(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>Inserts or overwrites the sample for the given group and bucket.</summary>
    public async Task<Result> UpsertAsync(string group, DateTimeOffset bucketUtc, double receivedBytesPerSecond, double sentBytesPerSecond, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // SQLite only accepts this ON CONFLICT target if a unique constraint or index covers
            // (bucket_utc, group_key). Writing the same bucket again replaces both rates rather
            // than adding to them.
            command.CommandText = """
INSERT INTO traffic_samples (bucket_utc, group_key, rx_bps, tx_bps)
VALUES ($bucket, $group, $rx, $tx)
ON CONFLICT(bucket_utc, group_key) DO UPDATE SET rx_bps = $rx, tx_bps = $tx;
""";
            // ToUnixTimeSeconds truncates, so two instants 0.9 seconds apart within the same
            // second share a bucket and the later write wins.
            command.Parameters.AddWithValue("$bucket", bucketUtc.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$group", group);
            command.Parameters.AddWithValue("$rx", receivedBytesPerSecond);
            command.Parameters.AddWithValue("$tx", sentBytesPerSecond);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception)
        {
            return Result.Failure("TRAFFIC_STORE_FAILED", exception.Message);
        }
    }

    /// <summary>Returns samples for a group at or after the lower bound, oldest first.</summary>
    public async Task<Result<IReadOnlyList<TrafficSample>>> GetAsync(string group, DateTimeOffset sinceUtc, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
SELECT bucket_utc, rx_bps, tx_bps FROM traffic_samples
WHERE group_key = $group AND bucket_utc >= $since
ORDER BY bucket_utc;
""";
            command.Parameters.AddWithValue("$group", group);
            // The lower bound is inclusive (>=), while DeleteOlderThanAsync removes with a strict
            // <. A sample exactly at a pruning threshold therefore survives and is still returned
            // for that same instant.
            command.Parameters.AddWithValue("$since", sinceUtc.ToUnixTimeSeconds());

            // If nothing matches, the result is an empty list wrapped as success, not a failure.
            List<TrafficSample> result = [];
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // FromUnixTimeSeconds gives an offset of zero, whatever offset the caller used
                // when writing.
                result.Add(new TrafficSample(DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(0)), reader.GetDouble(1), reader.GetDouble(2)));
            }

            return Result<IReadOnlyList<TrafficSample>>.Success(result);
        }
        catch (Exception exception)
        {
            return Result<IReadOnlyList<TrafficSample>>.Failure("TRAFFIC_READ_FAILED", exception.Message);
        }
    }

    /// <summary>Deletes every sample older than the threshold. Returns the removed count.</summary>
    public async Task<Result<int>> DeleteOlderThanAsync(DateTimeOffset thresholdUtc, CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqliteConnection connection = _database.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // This prunes across all groups. For a threshold of 1000 seconds, a bucket at 999 is
            // removed and one at 1000 is kept.
            command.CommandText = "DELETE FROM traffic_samples WHERE bucket_utc < $threshold;";
            command.Parameters.AddWithValue("$threshold", thresholdUtc.ToUnixTimeSeconds());
            // This is the number of deleted rows, or 0 when none are older than the threshold.
            int removed = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result<int>.Success(removed);
        }
        catch (Exception exception)
        {
            return Result<int>.Failure("TRAFFIC_DELETE_FAILED", exception.Message);
        }
    }
}
