/*
 * Splits a free-text filter into words and tests a name and a path against them as
 * case-insensitive substrings. Words prefixed with a minus exclude, and the rest include.
 */
namespace CalvoVan.Core.Filtering;

public static class NameFilter
{
    private static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];
    public static IReadOnlyList<string> Words(string? filter) => (filter ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray();
    public static bool IsEmpty(string? filter) => Words(filter).Count == 0;
    public static bool Matches(string? name, string? path, string? filter)
    {
        IReadOnlyList<string> words = Words(filter);
        if (words.Count == 0) return true;
        // Exclusions win: with the filter "chrome -update", a path containing "Update" rejects the
        // item even when its name contains "chrome". A lone "-" is not an exclusion and is kept as
        // an inclusion word.
        if (words.Where(w => w.Length > 1 && w[0] == '-').Select(w => w[1..]).Any(word => name?.Contains(word, StringComparison.OrdinalIgnoreCase) == true || path?.Contains(word, StringComparison.OrdinalIgnoreCase) == true)) return false;
        List<string> inclusions = words.Where(w => w[0] != '-' || w.Length == 1).ToList();
        return inclusions.Count == 0 || inclusions.Any(word => name?.Contains(word, StringComparison.OrdinalIgnoreCase) == true || path?.Contains(word, StringComparison.OrdinalIgnoreCase) == true);
    }
}
