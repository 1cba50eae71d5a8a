using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalvoVan.Console.Localization;

namespace CalvoVan.Console.ViewModels;

/// <summary>Base for sections that load their own data.</summary>
public abstract class ViewModelBase : ObservableObject;

/// <summary>Map of the nodes and the destination groups they exchanged traffic with.</summary>
public partial class NetworkMapViewModel : ViewModelBase
{
    private readonly MainViewModel _main;

    /// <summary>Virtual canvas size used by tests and non-Avalonia exports.</summary>
    public const double CanvasWidth = 1000.0;
    /// <summary>Virtual canvas size used by tests and non-Avalonia exports.</summary>
    public const double CanvasHeight = 700.0;

    private Core.Topology.TopologyGraph _graph
        = new([], []);

    /// <summary>Creates map state.</summary>
    public NetworkMapViewModel(MainViewModel main)
    {
        _main = main;
        Dots = [];
        Strokes = [];
        Paths = [];
        StatusText = Loc.T("Press Refresh to load the map.");
    }

    /// <summary>Circles the view draws — nodes and groups.</summary>
    public ObservableCollection<MapDot> Dots { get; }

    /// <summary>Connections between the circles.</summary>
    public ObservableCollection<MapStroke> Strokes { get; }

    /// <summary>The processes, programs and ports that used the selected node or group.</summary>
    public ObservableCollection<Core.Topology.TopologyEdge> Paths { get; }

    /// <summary>Shown under the map.</summary>
    [ObservableProperty]
    private string _statusText;

    /// <summary>The circle the person clicked.</summary>
    [ObservableProperty]
    private MapDot? _selectedDot;

    /// <summary>Show only flows that match this text; empty shows everything.</summary>
    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>Width of the drawing area.</summary>
    public double Width => CanvasWidth;

    /// <summary>Height of the drawing area.</summary>
    public double Height => CanvasHeight;

    /// <summary>Forget the loaded map; used when the server is left or lost.</summary>
    internal void Clear()
    {
        _graph = new([], []);
        Dots.Clear();
        Strokes.Clear();
        Paths.Clear();
        SelectedDot = null;
        StatusText = Loc.T("Press Refresh to load the map.");
    }

    /// <summary>Load the nodes and the traffic that passed between them.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            StatusText = Loc.T("Loading…");
            TopologyResponse? topology = await _main.GetAsync<TopologyResponse>(
                "/api/v1/topology", true).ConfigureAwait(true);

            _graph = new Core.Topology.TopologyGraph(
                [.. (topology?.Nodes ?? []).Select(n =>
                    new Core.Topology.TopologyNode(n.Id, n.Label, n.Online, n.OpenIncidents))],
                topology?.Edges ?? []);

            Draw();
        }
        catch (Exception exception)
        {
            StatusText = Loc.T("The map could not be loaded: {0}", exception.Message);
        }
    }

    /// <summary>Draw the loaded data with the current filter.</summary>
    internal void Draw()
    {
        string term = FilterText.Trim();
        Core.Topology.TopologyGraph data = term.Length == 0
            ? _graph
            : _graph with
            {
                Edges =
                [
                    .. _graph.Edges.Where(
                        e => e.Destination.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || (e.Process?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                            || _graph.Nodes
                                .Any(n => n.Id == e.NodeId
                                    && n.Label.Contains(term, StringComparison.OrdinalIgnoreCase)))
                ],
            };

        Core.Topology.MapLayout layout = Core.Topology.TopologyLayout.Compute(
            data,
            CanvasWidth,
            CanvasHeight,
            24);

        Strokes.Clear();
        foreach (Core.Topology.MapLine line in layout.Lines)
        {
            Strokes.Add(new MapStroke(
                new Avalonia.Point(line.X1, line.Y1),
                new Avalonia.Point(line.X2, line.Y2),
                line.Thickness,
                new Avalonia.Media.SolidColorBrush(
                    Avalonia.Media.Color.FromArgb(150, 120, 140, 170))));
        }

        Dots.Clear();
        foreach (Core.Topology.MapPoint point in layout.Points)
        {
            bool isNode = point.Kind == "node";
            string colour = isNode
                ? (point.Online ? "#3FA34D" : "#8A8A8A")
                : (point.Weight > 100 ? "#E5A000" : "#4F7DF3");

            if (isNode && point.Weight > 0)
            {
                colour = "#E5484D";
            }

            double size = point.Radius * 2.0;
            Dots.Add(new MapDot(
                point.Id,
                point.Label,
                point.X - point.Radius,
                point.Y - point.Radius,
                size,
                Avalonia.Media.Brush.Parse(colour),
                isNode
                    ? point.Weight > 0
                        ? Loc.T("{0} — {1} open incident(s)", point.Label, point.Weight)
                        : point.Label
                    : Loc.T("{0} — {1} flow(s)", point.Label, point.Weight),
                isNode));
        }

        StatusText = layout.Points.Count == 0
            ? Loc.T("No nodes or traffic yet.")
            : Loc.T(
                "{0} node(s), {1} destination group(s), {2} path(s). Click a circle to list its paths.",
                layout.Points.Count(p => p.Kind == "node"),
                layout.Points.Count(p => p.Kind == "group"),
                layout.Lines.Count);

        ShowPaths();
    }

    private void ShowPaths()
    {
        Paths.Clear();
        IEnumerable<Core.Topology.TopologyEdge> chosen;

        if (SelectedDot is { } dot)
        {
            if (dot.IsNode)
            {
                chosen = _graph.Edges.Where(e => "n:" + e.NodeId == dot.Id);
            }
            else
            {
                chosen = _graph.Edges.Where(e => "g:" + e.Group == dot.Id);
            }
        }
        else
        {
            chosen = [];
        }

        foreach (Core.Topology.TopologyEdge edge in chosen.OrderByDescending(e => e.Flows).Take(300))
        {
            Paths.Add(edge);
        }
    }

    /// <summary>Show the clicked circle's paths.</summary>
    partial void OnSelectedDotChanged(MapDot? value) => ShowPaths();

    /// <summary>Change what the map shows as soon as the filter changes.</summary>
    partial void OnFilterTextChanged(string value) => Draw();
}
