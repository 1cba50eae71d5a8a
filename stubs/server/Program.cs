// Stand-in for the CalvoVan server (see ServerState.cs): the agents' /telemetry WebSocket, the
// operator REST and the console REST, on loopback only. Start:
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 --ApiKey <key of 16+ characters>
using System.Buffers;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvoVan.Core.Enums;
using CalvoVan.Protocols.Transport;
using CalvoVan.Protocols.V1;
using CalvoVan.Server.Stub;

var builder = WebApplication.CreateBuilder(args);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.Trim('[', ']') : url;
    if (host != "localhost" && !(IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
    {
        Console.Error.WriteLine($"The stand-in listens on loopback only; '{url}' is not a loopback address.");
        return 2;
    }
}

builder.WebHost.UseUrls(urls);
var apiKey = builder.Configuration["ApiKey"];
if (string.IsNullOrWhiteSpace(apiKey))
{
    apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    Console.WriteLine($"No ApiKey was given; this run's key is {apiKey}");
}

builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
var state = new ServerState(apiKey);
builder.Services.AddSingleton(state);
var app = builder.Build();
app.UseWebSockets();

// Every REST call carries the server's key, as X-Api-Key or as "Authorization: Bearer <key>".
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api"))
    {
        var key = context.Request.Headers[WssTelemetryClient.ApiKeyHeader].FirstOrDefault()
            ?? context.Request.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", "", StringComparison.OrdinalIgnoreCase);
        if (!state.Accepts(key, null)) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
    }
    await next(context);
});

app.Map("/telemetry", async context =>
{
    var nodeHeader = context.Request.Headers[WssTelemetryClient.NodeIdHeader].FirstOrDefault();
    if (!state.Accepts(context.Request.Headers[WssTelemetryClient.ApiKeyHeader].FirstOrDefault(), nodeHeader))
    {
        if (nodeHeader is not null) state.Record("key_refused", nodeHeader, "The agent's key was refused.");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
    if (!Guid.TryParse(nodeHeader, out var nodeGuid)) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }

    var nodeId = nodeGuid.ToString("D");
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var session = new AgentSession(socket, nodeGuid);
    state.WithNode(nodeId, n => n.Session = session);
    var buffer = new ArrayBufferWriter<byte>();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            buffer.ResetWrittenCount();
            ValueWebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer.GetMemory(8192), context.RequestAborted);
                buffer.Advance(received.Count);
            }
            while (!received.EndOfMessage && received.MessageType != WebSocketMessageType.Close);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
                break;
            }

            var frame = FrameCodec.Decode(buffer.WrittenSpan);
            if (!frame.IsSuccess) continue;
            if (state.Handle(nodeId, frame.Value.MessageType, frame.Value.Payload.Span))
            {
                await session.SendAsync(MessageType.Ack, new FrameAck { Sequence = frame.Value.Sequence }, context.RequestAborted);
            }
        }
    }
    catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
    {
        // The agent went away.
    }
    finally
    {
        state.WithNode(nodeId, n => ReferenceEquals(n.Session, session) ? n.Session = null : n.Session);
    }
});

// Operator REST.
app.MapPost("/api/v1/nodes/{nodeId}/policy", async (string nodeId, HttpRequest request, string? checksum) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var json = body.ToArray();
    string policyId = "", version = "";
    try
    {
        using var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.NameEquals("policyId") || property.NameEquals("PolicyId") || property.NameEquals("policy_id")) policyId = property.Value.ToString();
            if (property.NameEquals("version") || property.NameEquals("Version")) version = property.Value.ToString();
        }
    }
    catch (JsonException) { /* the agent judges the document; the stand-in only forwards it */ }
    catch (InvalidOperationException) { /* not an object */ }

    var update = new PolicyUpdate
    {
        PolicyId = policyId,
        Version = version,
        Checksum = checksum ?? Convert.ToHexString(SHA256.HashData(json)),
        PolicyJson = Google.Protobuf.ByteString.CopyFrom(json)
    };
    var session = state.WithKnownNode(nodeId, n => n.Session);
    if (session is null) return Results.Conflict(new { Error = "NODE_OFFLINE", Message = $"Node {nodeId} is not connected." });
    await session.SendAsync(MessageType.PolicyUpdate, update, CancellationToken.None);
    state.Audit("policy_pushed", $"Policy {policyId} version {version} (checksum {update.Checksum}, {json.Length} bytes) sent to {nodeId}.");
    return Results.Accepted(null, new { NodeId = nodeId, update.PolicyId, update.Version, update.Checksum });
});

app.MapPost("/api/v1/nodes/{nodeId}/commands", async (string nodeId, CommandRequest command) =>
{
    if (string.IsNullOrWhiteSpace(command.Diagnostic)) return Results.BadRequest(new { Error = "DIAGNOSTIC_REQUIRED", Message = "Name the command in Diagnostic." });
    var rotation = command.Diagnostic.Equals("rotate_credentials", StringComparison.OrdinalIgnoreCase);
    var view = new CommandView(Guid.NewGuid(), command.Diagnostic, rotation ? "(new key)" : command.Target ?? "", CommandState.Running, "");
    var session = state.WithKnownNode(nodeId, n =>
    {
        if (n.Session is null) return null;
        if (rotation && !command.RefuseNewKey) n.IssuedKey = command.Target;
        n.Commands.Add(view);
        return n.Session;
    });
    if (session is null) return Results.Conflict(new { Error = "NODE_OFFLINE", Message = $"Node {nodeId} is not connected." });
    await session.SendAsync(MessageType.RunDiagnostic,
        new RunDiagnostic { CommandId = view.CommandId.ToString("D"), Diagnostic = command.Diagnostic, Target = command.Target ?? "" }, CancellationToken.None);
    state.Audit("command_sent", $"{view.Name} {view.Target} sent to {nodeId}{(rotation && command.RefuseNewKey ? "; the new key will be refused" : "")}.");
    return Results.Accepted(null, view);
});

app.MapGet("/api/v1/nodes", () => state.Nodes());
app.MapGet("/api/v1/nodes/{nodeId}/acks", (string nodeId) => state.WithKnownNode(nodeId, n => n.Acks.ToArray()) is { } acks ? Results.Ok(acks) : Results.NotFound());
app.MapGet("/api/v1/nodes/{nodeId}/commands", (string nodeId) => state.WithKnownNode(nodeId, n => n.Commands.ToArray()) is { } commands ? Results.Ok(commands) : Results.NotFound());
app.MapGet("/api/v1/nodes/{nodeId}/backfill", (string nodeId) => state.WithKnownNode(nodeId, n => n.Backfill.Values.ToArray()) is { } items ? Results.Ok(items) : Results.NotFound());

// Console REST.
app.MapGet("/api/v1/topology", () => state.TopologyView());
app.MapGet("/api/v1/timeline", () => state.Timeline());
app.MapGet("/api/v1/security/alerts", () => state.Alerts());
app.MapGet("/api/v1/incidents", () => state.Incidents());
app.MapGet("/api/v1/audit", () => state.AuditLog());
app.MapPost("/api/v1/security/alerts", (AlertRequest alert) =>
{
    var added = new SecurityAlert(Guid.NewGuid(), alert.Type, alert.Severity, alert.NodeId ?? "", alert.Destination ?? "", alert.Description ?? "", DateTimeOffset.UtcNow);
    state.Add(added);
    state.Audit("alert_posted", $"{added.Type} ({added.Severity}) on {added.NodeId}: {added.Description}");
    return Results.Created($"/api/v1/security/alerts/{added.AlertId}", added);
});
app.MapPost("/api/v1/incidents", (IncidentRequest incident) =>
{
    var added = new Incident(Guid.NewGuid(), incident.Title, incident.Severity, "Open", DateTimeOffset.UtcNow, incident.AffectedNodes ?? [], incident.ProbableCause);
    state.Add(added);
    state.Audit("incident_posted", $"{added.Title} ({added.Severity}) on {string.Join(",", added.AffectedNodes)}");
    return Results.Created($"/api/v1/incidents/{added.IncidentId}", added);
});

app.Run();
return 0;

/// <summary>A command for an agent: a diagnostic or action name and its target or arguments.</summary>
internal sealed record CommandRequest(string Diagnostic, string? Target, bool RefuseNewKey = false);

/// <summary>A security alert the operator posts.</summary>
internal sealed record AlertRequest(string Type, string Severity, string? NodeId, string? Destination, string? Description);

/// <summary>An incident the operator posts.</summary>
internal sealed record IncidentRequest(string Title, string Severity, string[]? AffectedNodes, string? ProbableCause);
