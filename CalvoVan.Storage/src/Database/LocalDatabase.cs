/*
 * Opens a SQLite file at a given path, creating its folder if needed, and sets up the tables for
 * flows, DNS events, heartbeat buffering and traffic samples. Callers run InitializeAsync before
 * using connections from CreateConnection, and all connections share one connection string.
 */
using Microsoft.Data.Sqlite;

namespace CalvoVan.Storage.Database;

public sealed class LocalDatabase
{
    private readonly string _connectionString;

    public LocalDatabase(string databasePath)
    {
        // A bare file name yields an empty directory, so nothing is created and the file lands in
        // the working directory; an existing folder is left as is.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // With pooling off, each connection built from this string opens the file anew, and
        // ForeignKeys turns on constraint checks for each of them.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            Pooling = false
        };

        _connectionString = builder.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        // Every table and index uses IF NOT EXISTS, so running this again on an existing file
        // keeps its data.
        command.CommandText = SchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // Repair any out-of-range port values stored in the flows table.
        await using var repair = connection.CreateCommand();
        repair.CommandText = PortReconcileSql;
        await repair.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The connection comes back unopened, so the caller must open it and dispose of it.
    /// </summary>
    internal SqliteConnection CreateConnection() => new(_connectionString);

    /// <summary>
    /// WAL journal mode is recorded in the database file and carries over to later connections;
    /// traffic_samples holds one row per bucket and group key.
    /// </summary>
    private const string SchemaSql = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;

CREATE TABLE IF NOT EXISTS schema_version (
    version INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS flows (
    flow_id TEXT NOT NULL PRIMARY KEY,
    node_id TEXT NOT NULL,
    started_at_utc TEXT NOT NULL,
    ended_at_utc TEXT NULL,
    direction INTEGER NOT NULL,
    local_ip TEXT NOT NULL,
    local_port INTEGER NOT NULL,
    remote_ip TEXT NOT NULL,
    remote_port INTEGER NOT NULL,
    transport INTEGER NOT NULL,
    application_protocol TEXT NULL,
    process_id INTEGER NULL,
    process_name TEXT NULL,
    process_path TEXT NULL,
    remote_domain TEXT NULL,
    bytes_sent INTEGER NOT NULL,
    bytes_received INTEGER NOT NULL,
    state INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_flows_started_at ON flows(started_at_utc);
CREATE INDEX IF NOT EXISTS ix_flows_process_name ON flows(process_name);

CREATE TABLE IF NOT EXISTS dns_events (
    event_id TEXT NOT NULL PRIMARY KEY,
    node_id TEXT NOT NULL,
    timestamp_utc TEXT NOT NULL,
    query_name TEXT NOT NULL,
    record_type TEXT NOT NULL,
    resolver TEXT NULL,
    response_addresses TEXT NOT NULL,
    rcode TEXT NULL,
    response_time_ms REAL NULL
);
CREATE INDEX IF NOT EXISTS ix_dns_events_timestamp ON dns_events(timestamp_utc);

CREATE TABLE IF NOT EXISTS heartbeat_buffer (
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    created_at_utc TEXT NOT NULL,
    payload TEXT NOT NULL,
    acknowledged INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_heartbeat_buffer_ack ON heartbeat_buffer(acknowledged, sequence);

CREATE TABLE IF NOT EXISTS traffic_samples (
    bucket_utc INTEGER NOT NULL,
    group_key TEXT NOT NULL,
    rx_bps REAL NOT NULL,
    tx_bps REAL NOT NULL,
    PRIMARY KEY (bucket_utc, group_key)
);
""";

    /// <summary>
    /// For a port above 65535, bits 8 to 15 stay in place, the low byte is dropped and the bits
    /// from 16 up move to the bottom, so 113408 (0x1BB00) becomes 0xBB00 | 0x1 = 47873. Rows with
    /// both ports at or below 65535 are left unchanged.
    /// </summary>
    private const string PortReconcileSql = """
UPDATE flows SET
    local_port = CASE WHEN local_port > 65535 THEN (((local_port >> 8) & 255) << 8) | ((local_port >> 8) >> 8) ELSE local_port END,
    remote_port = CASE WHEN remote_port > 65535 THEN (((remote_port >> 8) & 255) << 8) | ((remote_port >> 8) >> 8) ELSE remote_port END
WHERE local_port > 65535 OR remote_port > 65535;
""";
}
