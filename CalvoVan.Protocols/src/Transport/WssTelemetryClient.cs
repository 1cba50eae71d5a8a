/*
 * Keeps one outbound WebSocket per connection and exchanges protobuf frames over it. ConnectAsync
 * opens the socket and starts ReceiveLoopAsync with a new stream id, sequence counter and inbox.
 * Senders number each frame and, when asked, register a waiter under that number. The loop
 * resolves a waiter when a matching Ack frame arrives, and queues every other decoded frame for
 * ReceiveAsync. When the loop ends, it completes the inbox and fails every remaining waiter, so
 * both readers and senders see the connection end.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Core.Results;
using CalvoVan.Protocols.V1;
using Google.Protobuf;

namespace CalvoVan.Protocols.Transport;

/// <summary>
/// Outbound-only telemetry connection to the server over one WebSocket (ws:// or wss://).
/// The API key and node id travel in the request headers of the upgrade. One receive loop per
/// connection hands acknowledgements to the waiting sender and every other frame to
/// <see cref="ReceiveAsync"/>.
/// </summary>
public sealed class WssTelemetryClient(WssTelemetryOptions options) : IAsyncDisposable
{
    /// <summary>Request header carrying the API key.</summary>
    public const string ApiKeyHeader = "X-Api-Key";

    /// <summary>Request header carrying the node id.</summary>
    public const string NodeIdHeader = "X-Node-Id";

    /// <summary>
    /// How long SendAndWaitForAckAsync waits for the server's acknowledgement before it reports
    /// WSS_ACK_TIMEOUT.
    /// </summary>
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Lets only one SendAsync run on the socket at a time, because a ClientWebSocket allows only
    /// one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Senders waiting for an acknowledgement, keyed by the sequence number of their frame.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Result>> _waiting = new();
    private ClientWebSocket? _socket;
    private Task? _receiveLoop;
    /// <summary>
    /// Replaced on every connect, so frames from an earlier connection never reach readers of the
    /// next one.
    /// </summary>
    private Channel<Envelope> _inbox = Channel.CreateUnbounded<Envelope>();
    private Guid _streamId;
    private long _sequence;

    /// <summary>This agent's node id, sent with the connection request and in every frame.</summary>
    public string NodeId { get; set; } = string.Empty;

    /// <summary>The API key used by the next connection.</summary>
    public string? ApiKey { get; set; } = options.ApiKey;

    /// <summary>True while the socket is open and its receive loop runs.</summary>
    public bool IsConnected => _socket is { State: WebSocketState.Open } && _receiveLoop is { IsCompleted: false };

    /// <summary>Opens the connection; fails with WSS_UNAUTHORIZED when the server refuses the key.</summary>
    public async Task<Result> ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (options.Endpoint.Scheme is not ("ws" or "wss"))
        {
            return Result.Failure("WSS_ENDPOINT_INVALID", $"'{options.Endpoint}' is not a ws:// or wss:// address.");
        }

        // Ends any earlier connection and waits for its receive loop, so only one loop ever writes
        // to _inbox and _waiting.
        await CloseAsync(cancellationToken).ConfigureAwait(false);
        var socket = new ClientWebSocket();
        // Keeps the HTTP status of a refused upgrade so that the catch below can tell an auth
        // refusal from other failures.
        socket.Options.CollectHttpResponseDetails = true;
        if (!string.IsNullOrEmpty(ApiKey)) socket.Options.SetRequestHeader(ApiKeyHeader, ApiKey);
        if (!string.IsNullOrEmpty(NodeId)) socket.Options.SetRequestHeader(NodeIdHeader, NodeId);
        if (options.ClientCertificate is not null) socket.Options.ClientCertificates.Add(options.ClientCertificate);
        if (options.ServerAuthority is { } authority)
        {
            // Hands the server certificate to the validator as an X509Certificate2, loading one
            // from the raw data when the runtime passed a plain X509Certificate.
            socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                ConsoleServerConnection.Validate(
                    certificate is null ? null : certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()),
                    authority,
                    errors);
        }

        try
        {
            await socket.ConnectAsync(options.Endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WebSocketException or HttpRequestException or IOException)
        {
            var status = socket.HttpStatusCode;
            socket.Dispose();
            // For example, a 401 or 403 answer to the upgrade becomes WSS_UNAUTHORIZED with "HTTP
            // 403"; a DNS or TLS failure has no such status and becomes WSS_CONNECT_FAILED.
            return status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? Result.Failure("WSS_UNAUTHORIZED", $"The server refused the API key (HTTP {(int)status}).")
                : Result.Failure("WSS_CONNECT_FAILED", exception.Message);
        }

        _socket = socket;
        _streamId = Guid.CreateVersion7();
        // Each connection gets a fresh stream id and a counter starting at 0, so its first frame
        // carries sequence 1.
        _sequence = 0;
        _inbox = Channel.CreateUnbounded<Envelope>();
        _receiveLoop = ReceiveLoopAsync(socket, _inbox.Writer);
        return Result.Success();
    }

    /// <summary>Sends one message as a frame of the given type.</summary>
    public Task<Result> SendAsync(MessageType type, IMessage message, CancellationToken cancellationToken = default) =>
        SendFrameAsync(type, message, waitForAck: false, cancellationToken);

    /// <summary>Sends one message and succeeds once the server acknowledges that frame.</summary>
    public Task<Result> SendAndWaitForAckAsync(MessageType type, IMessage message, CancellationToken cancellationToken = default) =>
        SendFrameAsync(type, message, waitForAck: true, cancellationToken);

    /// <summary>The next frame the server sent, other than acknowledgements; fails with WSS_CLOSED once the connection ends.</summary>
    public async Task<Result<Envelope>> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // Takes the reader of the current connection; after a reconnect, this reader's channel has
        // been completed, so the call ends with WSS_CLOSED instead of waiting forever.
        var inbox = _inbox.Reader;
        try
        {
            while (await inbox.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // TryRead can lose a race with another reader after WaitToReadAsync; the loop then
                // waits again.
                if (inbox.TryRead(out var envelope)) return envelope;
            }
        }
        catch (OperationCanceledException)
        {
            return Result<Envelope>.Failure("WSS_CANCELLED", "Receiving was cancelled.");
        }

        // Reached once the receive loop has completed the channel and it is empty.
        return Result<Envelope>.Failure("WSS_CLOSED", "The connection to the server is closed.");
    }

    /// <summary>Closes the connection, if open, and waits for its receive loop to end.</summary>
    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        var socket = _socket;
        if (socket is null) return;
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // Sends only our close frame; the receive loop keeps reading in the CloseSent
                // state until the server's close arrives.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", cancellationToken).ConfigureAwait(false);
            }

            if (_receiveLoop is { } loop)
            {
                // Gives the server five seconds to answer the close; on timeout, the socket is
                // aborted.
                await loop.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or TimeoutException or ObjectDisposedException)
        {
            socket.Abort();
        }
        finally
        {
            socket.Dispose();
            // Clears the field only if no other call has put a newer socket there meanwhile.
            if (ReferenceEquals(_socket, socket)) _socket = null;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await CloseAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // CloseAsync lets cancellation through, so a close that ran past the five seconds ends
            // with an abort here.
            _socket?.Abort();
        }
    }

    private async Task<Result> SendFrameAsync(MessageType type, IMessage message, bool waitForAck, CancellationToken cancellationToken)
    {
        var socket = _socket;
        // Requires the receive loop to be running as well, since without it an acknowledgement
        // would never be read.
        if (socket is null || !IsConnected)
        {
            return Result.Failure("WSS_NOT_CONNECTED", "The client is not connected to the server.");
        }

        var sequence = Interlocked.Increment(ref _sequence);
        // A NodeId that is not a GUID still goes out in the connection header but is sent as
        // Guid.Empty inside frames.
        var nodeId = Guid.TryParse(NodeId, out var parsed) ? parsed : Guid.Empty;
        var frame = FrameCodec.Encode(FrameCodec.Wrap(type, message, nodeId, _streamId, sequence));
        // Continuations run asynchronously, so completing this from the receive loop does not run
        // the sender's code on the loop.
        var acknowledged = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an acknowledgement that arrives before the sender starts
        // waiting is not lost.
        if (waitForAck) _waiting[sequence] = acknowledged;
        try
        {
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }

            if (!waitForAck) return Result.Success();
            // WaitAsync throws TimeoutException after AckTimeout, which the catch below turns into
            // WSS_ACK_TIMEOUT.
            return await acknowledged.Task.WaitAsync(AckTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return Result.Failure("WSS_ACK_TIMEOUT", $"The server did not acknowledge frame {sequence} within {AckTimeout.TotalSeconds:F0} s.");
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
        {
            return Result.Failure("WSS_SEND_FAILED", exception.Message);
        }
        finally
        {
            // Removes the waiter after success, timeout and failure alike, so acknowledgements
            // that arrive late find nothing and are ignored.
            if (waitForAck) _waiting.TryRemove(sequence, out _);
        }
    }

    private async Task ReceiveLoopAsync(WebSocket socket, ChannelWriter<Envelope> inbox)
    {
        // Makes ConnectAsync return before the loop runs any of its code.
        await Task.Yield();
        var message = new ArrayBufferWriter<byte>();
        try
        {
            while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
            {
                message.ResetWrittenCount();
                ValueWebSocketReceiveResult received;
                do
                {
                    // Appends each fragment after the bytes already written, with at least 8192
                    // bytes free, until the message ends.
                    received = await socket.ReceiveAsync(message.GetMemory(8192), CancellationToken.None).ConfigureAwait(false);
                    message.Advance(received.Count);
                }
                while (!received.EndOfMessage && received.MessageType != WebSocketMessageType.Close);

                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // If the server started the close, we answer it here. If we started it, the
                    // socket is already closed and the loop just ends.
                    if (socket.State == WebSocketState.CloseReceived)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None).ConfigureAwait(false);
                    }

                    break;
                }
                // Text messages are skipped; frames travel only as binary.
                if (received.MessageType != WebSocketMessageType.Binary) continue;

                var decoded = FrameCodec.Decode(message.WrittenSpan);
                // Undecodable messages are skipped instead of ending the connection.
                if (!decoded.IsSuccess) continue;
                if (decoded.Value.MessageType == MessageType.Ack)
                {
                    // An unparsable acknowledgement payload throws InvalidProtocolBufferException,
                    // which ends the loop through the catch below.
                    var ack = FrameAck.Parser.ParseFrom(decoded.Value.Payload.Span);
                    // An acknowledgement for a sequence nobody is waiting for, for example one
                    // that already timed out, is dropped.
                    if (_waiting.TryRemove(ack.Sequence, out var waiter)) waiter.TrySetResult(Result.Success());
                    continue;
                }

                inbox.TryWrite(decoded.Value);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or OperationCanceledException or InvalidProtocolBufferException)
        {
            // The connection ended; IsConnected turns false and the waiters below are released.
        }
        finally
        {
            // Completing the channel makes pending and later ReceiveAsync calls on this connection
            // return WSS_CLOSED.
            inbox.TryComplete();
            foreach (var waiter in _waiting)
            {
                // TryRemove guards against a sender's finally removing the same entry
                // concurrently; a ConcurrentDictionary permits removal while it is being
                // enumerated.
                if (_waiting.TryRemove(waiter.Key, out var pending))
                {
                    pending.TrySetResult(Result.Failure("WSS_CLOSED", "The connection closed before the server acknowledged the frame."));
                }
            }
        }
    }
}
