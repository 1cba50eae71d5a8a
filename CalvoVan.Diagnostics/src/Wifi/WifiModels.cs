namespace CalvoVan.Diagnostics.Wifi;

/// <summary>The current Wi-Fi connection.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="Bssid">Access point MAC address.</param>
/// <param name="SignalPercent">Signal quality, 0..100.</param>
/// <param name="RxRateKbps">Receive rate in kbit/s.</param>
/// <param name="TxRateKbps">Transmit rate in kbit/s.</param>
/// <param name="Phy">Radio standard, e.g. 802.11ax.</param>
public sealed record ConnectionInfo(string Ssid, string Bssid, int SignalPercent, uint RxRateKbps, uint TxRateKbps, string Phy);

/// <summary>One access point seen in a scan.</summary>
/// <param name="Ssid">Network name.</param>
/// <param name="Bssid">Access point MAC address.</param>
/// <param name="Rssi">Received signal strength in dBm.</param>
/// <param name="LinkQuality">Link quality, 0..100.</param>
/// <param name="FrequencyKhz">Centre frequency in kHz.</param>
/// <param name="IsConnected">Whether this is the access point in use.</param>
/// <param name="Privacy">Whether the network is secured; null when unknown.</param>
/// <param name="Authentication">Authentication name.</param>
/// <param name="Cipher">Cipher name.</param>
public sealed record AccessPoint(
    string Ssid, string Bssid, int Rssi, int LinkQuality, int FrequencyKhz, bool IsConnected,
    bool? Privacy, string Authentication, string Cipher)
{
    /// <summary>Band of the centre frequency.</summary>
    public WifiBand Band => FrequencyKhz >= 5_925_000 ? WifiBand.Ghz6 : FrequencyKhz >= 5_000_000 ? WifiBand.Ghz5 : WifiBand.Ghz24;

    /// <summary>Channel number of the centre frequency.</summary>
    public int Channel => WifiAnalysis.ChannelFromFrequency(FrequencyKhz);
}

/// <summary>How crowded one channel is.</summary>
/// <param name="Band">Band of the channel.</param>
/// <param name="Channel">Channel number.</param>
/// <param name="Load">Summed interference from the access points around it.</param>
/// <param name="AccessPoints">Access points on exactly this channel.</param>
public sealed record ChannelScore(WifiBand Band, int Channel, double Load, int AccessPoints);
