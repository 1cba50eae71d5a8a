/*
 * Holds the status fields an agent reports, with empty-string defaults so no string member is null
 * unless explicitly set so.
 */
namespace CalvoVan.Core.Models;

public sealed record AgentStatusSnapshot
{
    public const string PipeName = "CalvoVanAgent";
    public string NodeId { get; init; } = string.Empty;
    public string Hostname { get; init; } = string.Empty;
    public string AgentVersion { get; init; } = string.Empty;
    public string ServerUrl { get; init; } = string.Empty;
    public string Organization { get; init; } = string.Empty;
    public bool Connected { get; init; }
    public bool Managed { get; init; }
    public string ActivePolicy { get; init; } = "none";
    public DateTimeOffset? LastSyncUtc { get; init; }
    /// <summary>
    /// Defaults to the moment the record is created, in UTC, when no value is given.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; } = DateTimeOffset.UtcNow;
}
