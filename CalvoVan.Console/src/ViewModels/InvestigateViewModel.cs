/*
 * Gathers the recorded events from the main view model's timeline, security alerts, incidents and
 * audit log into one list, filters it on request and shows the events near a chosen result. Search
 * takes a new snapshot through Collect, builds a query from the text box, node box and the source,
 * severity and range choices, and fills Results with at most 1000 matches. Picking a result,
 * changing the window or toggling the same-node flag runs ShowRelated, which looks only inside the
 * snapshot from the most recent Search and fills Related and the detail summary. Init sets the
 * default choices and is meant to run once right after construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalvoVan.Console.Localization;
using CalvoVan.Core.Topology;

namespace CalvoVan.Console.ViewModels;

/// <summary>
/// Event correlation workbench: searches one immutable snapshot of the recorded events from
/// every feed (timeline, alerts, incidents, console audit) and shows what happened around the
/// selected event, optionally on the same node.
/// </summary>
public sealed partial class InvestigateViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Starts empty and is replaced only by Search, so Related is always drawn from the same
    /// snapshot that produced Results.
    /// </summary>
    private IReadOnlyList<InvestigationItem> _all;

    [ObservableProperty] private string _queryText = string.Empty;
    [ObservableProperty] private string _nodeText = string.Empty;
    [ObservableProperty] private Choice? _selectedSource;
    [ObservableProperty] private Choice? _selectedSeverity;
    [ObservableProperty] private Choice? _selectedRange;
    [ObservableProperty] private Choice? _selectedWindow;
    [ObservableProperty] private bool _sameNodeOnly;
    [ObservableProperty] private InvestigationItem? _selectedResult;
    [ObservableProperty] private string _statusText = Loc.T("Type words to search, for example: upload  or  \"packet loss\". Leave it empty to list everything.");
    [ObservableProperty] private string _detailText = string.Empty;

    public ObservableCollection<InvestigationItem> Results { get; }
    public ObservableCollection<InvestigationItem> Related { get; }

    /// <summary>Which feed to look at.</summary>
    public ObservableCollection<Choice> SourceOptions { get; }
    public ObservableCollection<Choice> SeverityOptions { get; }
    public ObservableCollection<Choice> RangeOptions { get; }
    public ObservableCollection<Choice> WindowOptions { get; }

    public InvestigateViewModel(MainViewModel main)
    {
        _main = main;
        _all = System.Array.Empty<InvestigationItem>();
        Results = new ObservableCollection<InvestigationItem>();
        Related = new ObservableCollection<InvestigationItem>();

        // The "Any source" key means no source filter in Search; the other keys match the source
        // tags written by Collect.
        SourceOptions = new ObservableCollection<Choice>
        {
            new("Any source", null), new("timeline", null), new("alert", null), new("incident", null), new("audit", null),
        };
        SeverityOptions = new ObservableCollection<Choice>
        {
            new("Any severity", null), new("warning", null), new("high", null), new("critical", null),
        };
        // Value holds how far back to look; "Everything" has a null Value, which leaves the query
        // without a lower time bound.
        RangeOptions = new ObservableCollection<Choice>
        {
            new("Last hour", System.TimeSpan.FromHours(1)),
            new("Last 24 hours", System.TimeSpan.FromHours(24)),
            new("Last 7 days", System.TimeSpan.FromDays(7)),
            new("Everything", null),
        };
        // Value is the span handed to Investigator.Around when showing neighbouring events.
        WindowOptions = new ObservableCollection<Choice>
        {
            new("1 minute", System.TimeSpan.FromMinutes(1)),
            new("5 minutes", System.TimeSpan.FromMinutes(5)),
            new("30 minutes", System.TimeSpan.FromMinutes(30)),
        };
    }

    /// <summary>Default selections, set after construction.</summary>
    public InvestigateViewModel Init()
    {
        SelectedSource = SourceOptions[0];
        SelectedSeverity = SeverityOptions[0];
        // Index 1 picks "Last 24 hours" here and "5 minutes" on the next line; setting the window
        // also runs ShowRelated, which just clears the detail while nothing is selected.
        SelectedRange = RangeOptions[1];
        SelectedWindow = WindowOptions[1];
        return this;
    }

    /// <summary>Snapshots every feed into the shared investigation shape, so correlation crosses sources.</summary>
    internal static IReadOnlyList<InvestigationItem> Collect(MainViewModel main)
    {
        var items = new List<InvestigationItem>();
        // Timeline and audit entries get a fixed "info" severity, and audit entries put the actor
        // in the node slot.
        items.AddRange(main.Timeline.Select(t => new InvestigationItem(t.TimestampUtc, "timeline", t.Type, t.NodeId, "info", t.Description)));
        items.AddRange(main.SecurityAlerts.Select(a => new InvestigationItem(a.DetectedAtUtc, "alert", a.Type, a.NodeId, a.Severity, $"{a.Description} ({a.Destination})")));
        // An incident's node slot joins all its affected nodes, for example "n1,n2", and a missing
        // probable cause reads "cause unknown".
        items.AddRange(main.Incidents.Select(i => new InvestigationItem(i.StartedAtUtc, "incident", i.Title, string.Join(",", i.AffectedNodes), i.Severity, $"{i.Status}. {i.ProbableCause ?? "cause unknown"}")));
        items.AddRange(main.AuditLog.Select(a => new InvestigationItem(a.TimestampUtc, "audit", a.Action, a.Actor, "info", a.Details)));
        return items.AsReadOnly();
    }

    [RelayCommand]
    private void Search()
    {
        // Fresh snapshot per search, so the live feeds can keep updating meanwhile.
        _all = Collect(_main);
        // The nullable cast yields null both for "Everything" and when no range is selected.
        var range = (SelectedRange?.Value as System.TimeSpan?);
        var query = new InvestigationQuery
        {
            Text = QueryText,
            NodeId = string.IsNullOrWhiteSpace(NodeText) ? null : NodeText.Trim(),
            Source = SelectedSource is null || SelectedSource.Key == "Any source" ? null : SelectedSource.Key,
            MinSeverity = SelectedSeverity is null || SelectedSeverity.Key == "Any severity" ? null : SelectedSeverity.Key,
            FromUtc = range is { } window ? System.DateTimeOffset.UtcNow - window : null,
        };

        IReadOnlyList<InvestigationItem> results = Investigator.Search(_all, query, 1000);

        Results.Clear();
        foreach (InvestigationItem item in results)
        {
            Results.Add(item);
        }

        // Shows how many matches came back against the size of the snapshot they were taken from.
        StatusText = Loc.T("{0} result(s) of {1} known event(s).", results.Count, _all.Count);
        // The neighbourhood of the old selection belonged to the previous result list, so it is
        // dropped.
        Related.Clear();
        DetailText = string.Empty;
    }

    [RelayCommand]
    private void Clear()
    {
        // Range, window and the same-node flag are kept as they are; only text, node, source and
        // severity go back to their defaults before searching again.
        QueryText = string.Empty;
        NodeText = string.Empty;
        SelectedSource = SourceOptions[0];
        SelectedSeverity = SeverityOptions[0];
        Search();
    }

    /// <summary>
    /// Each of these three changes rebuilds the related list from the current selection.
    /// </summary>
    partial void OnSelectedWindowChanged(Choice? value) => ShowRelated();

    partial void OnSameNodeOnlyChanged(bool value) => ShowRelated();

    partial void OnSelectedResultChanged(InvestigationItem? value) => ShowRelated();

    private void ShowRelated()
    {
        Related.Clear();
        InvestigationItem? selected = SelectedResult;
        if (selected is null)
        {
            DetailText = string.Empty;
            return;
        }

        // Falls back to five minutes when no window has been chosen, the same span Init selects.
        var window = (SelectedWindow?.Value as System.TimeSpan?) ?? System.TimeSpan.FromMinutes(5);
        IReadOnlyList<InvestigationItem> neighbourhood =
            Investigator.Around(_all, selected, window, SameNodeOnly);
        foreach (InvestigationItem item in neighbourhood)
        {
            Related.Add(item);
        }

        DetailText = Investigator.Summarize(selected, neighbourhood);
    }
}
