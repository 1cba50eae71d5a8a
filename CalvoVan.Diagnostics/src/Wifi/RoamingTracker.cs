namespace CalvoVan.Diagnostics.Wifi;

/// <summary>
/// Watches successive snapshots and notices when the connection moves
/// to a different access point while staying on the same network.
/// </summary>
public sealed class RoamingTracker(int deadSignalPercent = 30)
{
    private ConnectionInfo? _last;
    private bool _inDeadZone;

    /// <summary>
    /// Roams that actually took place between one SSID's access points.
    /// </summary>
    public List<RoamEvent> Roams { get; } = [];

    public int DeadZoneEntries { get; private set; }

    public int Samples { get; private set; }

    public int WeakSamples { get; private set; }

    public int MinSignal { get; private set; } = 100;

    public void Add(DateTimeOffset at, ConnectionInfo? connection)
    {
        if (connection is null)
        {
            _last = null;
            return;
        }

        Samples++;
        MinSignal = Math.Min(MinSignal, connection.SignalPercent);
        bool weak = connection.SignalPercent < deadSignalPercent;

        if (weak)
            WeakSamples++;

        // A dead zone is entered once, not counted for every poll
        // spent inside it.
        if (weak && !_inDeadZone)
            DeadZoneEntries++;

        _inDeadZone = weak;

        // A different SSID is the user switching networks, not the
        // access point roaming.
        if (_last is { } prev && prev.Ssid == connection.Ssid
            && !string.Equals(prev.Bssid, connection.Bssid, StringComparison.OrdinalIgnoreCase))
        {
            Roams.Add(new RoamEvent(at, connection.Ssid, prev.Bssid, connection.Bssid,
                prev.SignalPercent, connection.SignalPercent));
        }

        _last = connection;
    }
}
