/*
 * Immutable record holding a policy version, checksum and UTC update time.
 */
namespace CalvoVan.Agent;

public sealed record AgentPolicyState(
    string Version,
    string Checksum,
    DateTimeOffset UpdatedAtUtc);
