/*
 * Filters and relates investigation items gathered from several sources. Search parses the query's
 * free text with Terms, applies node, source, minimum-severity, time-range and term filters, then
 * returns the newest items first, up to a clamped limit. Around takes the items within a time
 * window of a selected one, optionally only those on the same node, oldest first. Summarize
 * renders the selected item and such a list as plain text lines. All string comparisons here are
 * ordinal and ignore case.
 */
using System.Linq;

namespace CalvoVan.Core.Topology;

/// <summary>One normalized event from any source, for the combined timeline.</summary>
public sealed record InvestigationItem(
    System.DateTimeOffset TimeUtc,
    string Source,     // timeline | alert | incident | audit
    string Kind,       // event type within the source
    string NodeId,     // empty when not node-specific
    string Severity,   // info | low | warning | medium | high | critical
    string Text);

public sealed record InvestigationQuery
{
    public string? Text { get; init; }

    public string? NodeId { get; init; }

    public string? Source { get; init; }

    public string? MinSeverity { get; init; }

    public System.DateTimeOffset? FromUtc { get; init; }

    public System.DateTimeOffset? ToUtc { get; init; }
}

public static class Investigator
{
    /// <summary>
    /// A severity's rank is its index in this array, so "warning" (2) passes a threshold of "low"
    /// (1) but not one of "medium" (3).
    /// </summary>
    static readonly string[] Order = { "info", "low", "warning", "medium", "high", "critical" };

    public static int SeverityRank(string severity)
    {
        int i = System.Array.IndexOf(Order, (severity ?? string.Empty).Trim().ToLowerInvariant());
        // Null, blank or unknown severities rank 0, like "info"; an unknown MinSeverity therefore
        // lets every item through.
        return i < 0 ? 0 : i;
    }

    /// <summary>Free text, with "quoted phrases", split into terms. Empty
    /// yields none.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Terms(string? text)
    {
        var terms = new System.Collections.Generic.List<string>();

        if (string.IsNullOrWhiteSpace(text))
        {
            return terms;
        }

        var current = new System.Text.StringBuilder();
        bool quoted = false;

        foreach (char c in text)
        {
            if (c == '"')
            {
                // Quote characters only switch phrase mode and are dropped, so `disk "read error"`
                // yields ["disk", "read error"]; an unclosed quote makes the rest of the text one
                // term.
                quoted = !quoted;
                continue;
            }

            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (current.Length > 0)
                {
                    terms.Add(current.ToString());
                }

                // Clearing on every unquoted space lets runs of whitespace produce no empty terms.
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            terms.Add(current.ToString());
        }

        return terms;
    }

    public static System.Collections.Generic.IReadOnlyList<InvestigationItem> Search(
        System.Collections.Generic.IEnumerable<InvestigationItem> items,
        InvestigationQuery query,
        int limit = 1000)
    {
        var terms = Terms(query.Text);
        // With no MinSeverity the threshold is 0, which every item meets.
        int minRank = query.MinSeverity is null ? 0 : SeverityRank(query.MinSeverity);

        // Limit is clamped to 1..10000, so 0 or a negative limit still returns at most one item;
        // filtering happens before the newest-first sort and the cut.
        return System.Linq.Enumerable.Take(
            items
                .Where(i => query.NodeId is null || string.Equals(i.NodeId, query.NodeId, System.StringComparison.OrdinalIgnoreCase))
                .Where(i => query.Source is null || string.Equals(i.Source, query.Source, System.StringComparison.OrdinalIgnoreCase))
                .Where(i => SeverityRank(i.Severity) >= minRank)
                .Where(i => query.FromUtc is null || i.TimeUtc >= query.FromUtc.Value)
                .Where(i => query.ToUtc is null || i.TimeUtc <= query.ToUtc.Value)
                .Where(i => System.Linq.Enumerable.All(terms, t => Contains(i, t)))
                .OrderByDescending(i => i.TimeUtc),
            System.Math.Clamp(limit, 1, 10000)).ToArray();
    }

    /// <summary>
    /// A term matches when any of the four fields contains it; Search requires all terms, so terms
    /// combine with AND and fields with OR.
    /// </summary>
    static bool Contains(InvestigationItem item, string term) =>
        item.Text.Contains(term, System.StringComparison.OrdinalIgnoreCase)
        || item.Kind.Contains(term, System.StringComparison.OrdinalIgnoreCase)
        || item.NodeId.Contains(term, System.StringComparison.OrdinalIgnoreCase)
        || item.Source.Contains(term, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Events that occurred around a selected one, whichever
    /// source they came from, for the click-this-row-and-see-the-lead-up
    /// flow.</summary>
    public static System.Collections.Generic.IReadOnlyList<InvestigationItem> Around(
        System.Collections.Generic.IEnumerable<InvestigationItem> items,
        InvestigationItem selected,
        System.TimeSpan window,
        bool sameNodeOnly) =>
        items
            .Where(i => !System.Object.ReferenceEquals(i, selected) && i != selected)
            .Where(i => (i.TimeUtc - selected.TimeUtc).Duration() <= window)
            .Where(i => !sameNodeOnly || string.Equals(i.NodeId, selected.NodeId, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.TimeUtc)
            .ToArray();

    /// <summary>
    /// The count line reports every related item but only the first 30 are listed, each with its
    /// offset from the selected item in whole seconds with a sign, e.g. 90 seconds later prints
    /// "+90s".
    /// </summary>
    public static string Summarize(
        InvestigationItem selected,
        System.Collections.Generic.IReadOnlyList<InvestigationItem> around)
    {
        // The selected item's line comes first, using the "u" universal sortable time format.
        var lines = new System.Collections.Generic.List<string>
        {
            $"{selected.TimeUtc:u} [{selected.Source}/{selected.Kind}] node {selected.NodeId}: {selected.Text}",
            $"{around.Count} related event(s) within the window:"
        };

        lines.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(around, 30),
            a => $"  {(a.TimeUtc - selected.TimeUtc).TotalSeconds:+0;-0;0}s  [{a.Source}/{a.Kind}] {a.Text}"));

        return string.Join(System.Environment.NewLine, lines);
    }
}
