/*
 * Immutable snapshot of the installed version, the newest available version and the update flag.
 */
namespace CalvoVan.Console.ViewModels;

public sealed record ConsoleUpdateStatus(string CurrentVersion, string LatestAvailable, bool UpdateAvailable);
