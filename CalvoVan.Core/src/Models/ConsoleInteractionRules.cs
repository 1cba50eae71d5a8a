/*
 * Decides which incident status changes the console allows, as a fixed table of from/to pairs.
 */
namespace CalvoVan.Core.Models;

public static class ConsoleInteractionRules
{
    /// <summary>
    /// Matching is case-sensitive; unknown states, same-state moves and any move out of Archived
    /// return false.
    /// </summary>
    public static bool CanMoveIncident(string from, string to) => (from, to) switch
    {
        ("Detected", "Open" or "Resolved") or ("Open", "Investigating" or "Mitigated" or "Resolved")
            or ("Investigating", "Open" or "Mitigated" or "Resolved")
            or ("Mitigated", "Open" or "Investigating" or "Resolved")
            or ("Resolved", "Open" or "Archived") => true,
        _ => false
    };
}
