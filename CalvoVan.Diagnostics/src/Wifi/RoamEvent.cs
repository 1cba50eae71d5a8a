namespace CalvoVan.Diagnostics.Wifi;

/// <summary>
/// A change of access point observed while roaming within one network.
/// </summary>
public sealed record RoamEvent(
    DateTimeOffset At,
    string Ssid,
    string FromBssid,
    string ToBssid,
    int SignalBefore,
    int SignalAfter);
