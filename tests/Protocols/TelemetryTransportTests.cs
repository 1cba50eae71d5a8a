/*
 * Runs a small ASP.NET Core WebSocket endpoint on loopback and drives WssTelemetryClient against
 * it. The client connects with key and node id headers, sends a frame and waits for its ack,
 * receives a server command, and then loses the connection while waiting. The endpoint decodes
 * every received message as one frame with FrameCodec and replies with frames built the same way,
 * so both sides depend on that codec. A refused key must surface as WSS_UNAUTHORIZED whether the
 * endpoint answers 401 or 403.
 */
using System.Net.WebSockets;
using CalvoVan.Core.Enums;
using CalvoVan.Protocols.Transport;
using CalvoVan.Protocols.V1;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CalvoVan.Tests.Protocols;

public sealed class TelemetryTransportTests
{
    private const string Key = "transport-test-key-01";
    private const string NodeId = "0196f3a0-0000-7000-8000-0000000000aa";

    /// <summary>A minimal telemetry endpoint on loopback: refuses other keys, acknowledges each frame,
    /// answers Hello with a RunDiagnostic, and drops the connection on a MetricBatch without acknowledging it.</summary>
    private static async Task<WebApplication> StartEndpointAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick the port; Client reads the bound address back from app.Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/telemetry", async context =>
        {
            var key = context.Request.Headers[WssTelemetryClient.ApiKeyHeader].ToString();
            // A wrong key or node id ends the request before the WebSocket upgrade; one specific
            // key gets 403 and any other gets 401, so both refusal codes are exercised.
            if (key != Key || context.Request.Headers[WssTelemetryClient.NodeIdHeader] != NodeId)
            {
                context.Response.StatusCode = key == "forbidden-key-000000" ? 403 : 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var session = Guid.NewGuid();
            // Each receive is decoded as one whole frame, so every frame must arrive in a single
            // read of at most 64 KiB.
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, default);
                if (received.MessageType == WebSocketMessageType.Close) return;
                var frame = FrameCodec.Decode(buffer.AsSpan(0, received.Count)).Value;
                // A MetricBatch aborts the socket without an ack, which lets the test lose the
                // connection while a sender is waiting.
                if (frame.MessageType == MessageType.MetricBatch) { socket.Abort(); return; }
                // The ack carries the received frame's sequence number, so it names the frame it
                // answers.
                await Send(MessageType.Ack, new FrameAck { Sequence = frame.Sequence });
                if (frame.MessageType == MessageType.Hello)
                {
                    await Send(MessageType.RunDiagnostic, new RunDiagnostic { CommandId = "c1", Diagnostic = "ping", Target = "127.0.0.1" });
                }
                // Replies reuse the incoming frame's node id and the session id created for this
                // connection.
                Task Send(MessageType type, Google.Protobuf.IMessage message) => socket.SendAsync(
                    FrameCodec.Encode(FrameCodec.Wrap(type, message, frame.NodeId, session, 1)), WebSocketMessageType.Binary, true, default);
            }
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Replacing http with ws in the bound address gives the WebSocket URL.
    /// </summary>
    private static WssTelemetryClient Client(WebApplication app, string key) =>
        new(new WssTelemetryOptions { Endpoint = new Uri(app.Urls.First().Replace("http", "ws") + "/telemetry"), ApiKey = key }) { NodeId = NodeId };

    [Fact]
    public async Task J2_Transport_ConnectsSendsGetsAckAndReceivesServerFrame()
    {
        await using var app = await StartEndpointAsync();
        await using var client = Client(app, Key);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        Assert.True((await client.ConnectAsync(timeout.Token)).IsSuccess);
        Assert.True(client.IsConnected);
        var batch = new BackfillBatch { ThroughSequence = 7 };
        batch.Items.Add(new BackfillItem { LocalSequence = 7, PayloadJson = "{}" });
        // The call succeeds only once the ack for this BackfillBatch has arrived.
        Assert.True((await client.SendAndWaitForAckAsync(MessageType.BackfillBatch, batch, timeout.Token)).IsSuccess);
        Assert.True((await client.SendAsync(MessageType.Hello, new Hello { NodeId = NodeId }, timeout.Token)).IsSuccess);

        // The acks of both frames are consumed inside the client; the next received frame is the command.
        var received = await client.ReceiveAsync(timeout.Token);
        Assert.True(received.IsSuccess);
        Assert.Equal(MessageType.RunDiagnostic, received.Value.MessageType);
        Assert.Equal("127.0.0.1", RunDiagnostic.Parser.ParseFrom(received.Value.Payload.Span).Target);

        // A connection lost before the ack releases the waiting sender and ends ReceiveAsync.
        var lost = await client.SendAndWaitForAckAsync(MessageType.MetricBatch, new Heartbeat(), timeout.Token);
        Assert.Equal("WSS_CLOSED", lost.Error.Code);
        Assert.Equal("WSS_CLOSED", (await client.ReceiveAsync(timeout.Token)).Error.Code);
        Assert.False(client.IsConnected);
        // Once the connection is closed, a further send fails as WSS_NOT_CONNECTED rather than
        // WSS_CLOSED.
        Assert.Equal("WSS_NOT_CONNECTED", (await client.SendAsync(MessageType.Heartbeat, new Heartbeat(), timeout.Token)).Error.Code);
    }

    [Theory]
    [InlineData("wrong-key-0000000000")]
    [InlineData("forbidden-key-000000")]
    public async Task J2_Transport_RefusedKeyFailsWithUnauthorized(string key)
    {
        await using var app = await StartEndpointAsync();
        await using var client = Client(app, key);

        // Both keys are refused before the upgrade, so the connect result carries the error and
        // the client stays disconnected.
        var connected = await client.ConnectAsync();

        Assert.Equal("WSS_UNAUTHORIZED", connected.Error.Code);
        Assert.False(client.IsConnected);
    }
}
