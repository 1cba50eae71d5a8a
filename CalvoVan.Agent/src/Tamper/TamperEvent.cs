/*
 * Describes one detected change: its kind, text, UTC time and a critical flag.
 */
namespace CalvoVan.Agent.Tamper;

public sealed record TamperEvent(
    string Type,
    string Description,
    DateTimeOffset DetectedAtUtc,
    bool Critical);
