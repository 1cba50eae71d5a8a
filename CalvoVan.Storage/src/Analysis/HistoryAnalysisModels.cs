using CalvoVan.Storage.Database;

namespace CalvoVan.Storage.Analysis;

/// <summary>Point-in-time view of what a machine was communicating about.</summary>
public sealed record MomentSnapshot(
    DateTimeOffset At,
    int ActiveFlows,
    IReadOnlyList<AppActivity> Apps,
    IReadOnlyList<string> Destinations);

/// <summary>Aggregated network activity for a single application.</summary>
public sealed record AppActivity(string App, int Flows, int Destinations, long BytesSent, long BytesReceived)
{
    public long TotalBytes => BytesSent + BytesReceived;
}

public sealed record NewDestination(string Destination, IReadOnlyList<string> Apps);

public sealed record AppChange(
    string App,
    long BytesBefore,
    long BytesAfter,
    int FlowsBefore,
    int FlowsAfter)
{
    /// <summary>Relative change in traffic; infinite if the app is brand new.</summary>
    public double Change => BytesBefore == 0 ? (BytesAfter == 0 ? 0d : double.PositiveInfinity) : (double)(BytesAfter - BytesBefore) / BytesBefore;
}

/// <summary>What appeared and disappeared between two periods.</summary>
public sealed record PeriodDiff(
    IReadOnlyList<string> AppsAdded,
    IReadOnlyList<string> AppsRemoved,
    IReadOnlyList<NewDestination> NewDestinations,
    IReadOnlyList<NewDestination> GoneDestinations,
    IReadOnlyList<AppChange> AppChanges);
