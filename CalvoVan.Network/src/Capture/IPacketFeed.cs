namespace CalvoVan.Network.Capture;

/// <summary>Takes one packet copy: the raw IP packet (valid only during the call) and when it was seen.</summary>
public delegate void PacketHandler(ReadOnlySpan<byte> packet, DateTimeOffset timestamp);

/// <summary>A source of packet copies for a capture; disposing it stops the copies.</summary>
public interface IPacketFeed : IDisposable
{
    /// <summary>
    /// Starts handing over packet copies to <paramref name="onPacket"/> until disposed. A failure of
    /// the channel is reported once through <paramref name="onError"/>, and nothing follows it.
    /// </summary>
    void Start(PacketHandler onPacket, Action<Exception> onError);
}
