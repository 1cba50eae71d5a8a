using CalvoVan.Core.Enums;
using CalvoVan.Core.Models;
using CalvoVan.Core.Results;
using CalvoVan.Protocols.V1;
using Google.Protobuf;

namespace CalvoVan.Protocols.Transport;

/// <summary>Turns Core's <see cref="Envelope"/> into one binary WebSocket message and back.</summary>
public static class FrameCodec
{
    /// <summary>The protocol version this code speaks.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>Encodes an envelope as a protobuf <see cref="Frame"/>.</summary>
    public static byte[] Encode(Envelope envelope) => new Frame
    {
        ProtocolVersion = envelope.ProtocolVersion,
        MessageType = (int)envelope.MessageType,
        NodeId = envelope.NodeId.ToString("D"),
        StreamId = envelope.StreamId.ToString("D"),
        Sequence = envelope.Sequence,
        SentAtUnixMs = envelope.SentAtUtc.ToUnixTimeMilliseconds(),
        Payload = ByteString.CopyFrom(envelope.Payload.Span)
    }.ToByteArray();

    /// <summary>Decodes one binary WebSocket message; fails with FRAME_INVALID when it is no frame.</summary>
    public static Result<Envelope> Decode(ReadOnlySpan<byte> data)
    {
        try
        {
            var frame = Frame.Parser.ParseFrom(data);
            return new Envelope
            {
                ProtocolVersion = frame.ProtocolVersion,
                MessageType = (MessageType)frame.MessageType,
                NodeId = Guid.TryParse(frame.NodeId, out var node) ? node : Guid.Empty,
                StreamId = Guid.TryParse(frame.StreamId, out var stream) ? stream : Guid.Empty,
                Sequence = frame.Sequence,
                SentAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(frame.SentAtUnixMs),
                Payload = frame.Payload.Memory
            };
        }
        catch (InvalidProtocolBufferException exception)
        {
            return Result<Envelope>.Failure("FRAME_INVALID", exception.Message);
        }
    }

    /// <summary>Builds an envelope around a message.</summary>
    public static Envelope Wrap(MessageType type, IMessage message, Guid nodeId, Guid streamId, long sequence) => new()
    {
        ProtocolVersion = ProtocolVersion,
        MessageType = type,
        NodeId = nodeId,
        StreamId = streamId,
        Sequence = sequence,
        SentAtUtc = DateTimeOffset.UtcNow,
        Payload = message.ToByteArray()
    };
}
