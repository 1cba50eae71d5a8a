/*
 * Maps a JSON topology payload onto records that list nodes and edges, binding each property to a
 * lowercase JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CalvoVan.Core.Topology;

namespace CalvoVan.Console.ViewModels;

public sealed record TopologyResponse(
    [property: JsonPropertyName("nodes")] List<TopologyNodeDto> Nodes,
    [property: JsonPropertyName("edges")] List<TopologyEdge> Edges);

/// <summary>
/// The "open_incidents" key binds to OpenIncidents. A key missing from the JSON leaves its value at
/// the type default, such as 0 or false.
/// </summary>
public sealed record TopologyNodeDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("open_incidents")] int OpenIncidents);
