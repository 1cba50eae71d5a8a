namespace CalvoVan.Console.ViewModels;

using CalvoVan.Console.Localization;
using System;

/// <summary>Read-only record for a connected node (shown in UI).</summary>
public sealed record ConsoleNode(
    string NodeId,
    string Hostname,
    string AgentVersion,
    bool Online,
    long FlowCount,
    string PolicyVersion,
    DateTimeOffset LastSeenUtc,
    string Site = "");   // Site / location

/// <summary>A group of correlated events = probable incident.</summary>
public sealed record ConsoleIncident(
    Guid IncidentId,
    string Title,
    string Severity,       // "critical" | "high" | "medium" | "low"
    string Status,         // "Open" | "Investigating" | "Mitigated" | "Closed"
    DateTimeOffset StartedAtUtc,
    string[] AffectedNodes,
    string? ProbableCause = null,
    double Confidence = 0,
    double BlastRadiusPercent = 0,
    string? Owner = null,
    string[]? Evidence = null,
    string[]? Notes = null)
{
    public string ConfidenceText =>
        !(Confidence > 0) ? "-" : $"{Confidence:P0}";

    public string BlastText =>
        !(BlastRadiusPercent > 0)
            ? Loc.T("{0} node(s)", AffectedNodes.Length)
            : Loc.T("{0:0.#}% ({1} nodes)", BlastRadiusPercent, AffectedNodes.Length);
}

/// <summary>A timeline entry (flow, policy change, installation, etc.).</summary>
public sealed record ConsoleTimelineEvent(
    DateTimeOffset TimestampUtc,
    string Type,
    string NodeId,
    string Description);

/// <summary>Shadow-IT / anomaly alert.</summary>
public sealed record ConsoleSecurityAlert(
    Guid AlertId,
    string Type,       // "ShadowIT" | "Anomaly"
    string Severity,   // "high" | "medium" | "low"
    string NodeId,
    string Destination,
    string Description,
    DateTimeOffset DetectedAtUtc);
