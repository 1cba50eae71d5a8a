/*
 * Checks Wi-Fi analysis on hand-made access points. It covers band and channel derived from
 * frequency, ranking of 2.4 GHz channels and a recommendation, and a roaming tracker's counts of
 * roams, weak samples and dead-zone entries.
 */
using CalvoVan.Diagnostics.Wifi;

namespace CalvoVan.Tests.Diagnostics;

public class WifiTests
{
    /// <summary>
    /// Every access point has the SSID Home, and the MHz argument is passed multiplied by 1000. The
    /// sixth field is true only for BSSID aa.
    /// </summary>
    private static AccessPoint Ap(string bssid, int mhz, int rssi) =>
        new("Home", bssid, rssi, 80, mhz * 1000, bssid == "aa", true, "WPA2-Personal", "AES (CCMP)");

    [Fact]
    public void J15_Wifi_RanksChannelsRecommendsAndCountsRoamsAndDeadZones()
    {
        List<AccessPoint> aps = [Ap("aa", 2412, -40), Ap("bb", 2412, -45), Ap("cc", 2417, -50), Ap("dd", 2437, -80), Ap("ee", 5180, -60)];
        // Channels follow the usual 5 MHz spacing: 2417 MHz is 2.4 GHz channel 2 (2412 is channel
        // 1), and 5180 MHz is 5 GHz channel 36.
        Assert.Equal((WifiBand.Ghz24, 2), (aps[2].Band, aps[2].Channel));
        Assert.Equal((WifiBand.Ghz5, 36), (aps[4].Band, aps[4].Channel));
        var ranking = WifiAnalysis.RankChannels(aps, WifiBand.Ghz24);
        // Only channels 11, 6 and 1 are ranked. Channel 11 has no access points and a zero score,
        // while channel 1 counts two.
        Assert.Equal(new[] { 11, 6, 1 }, ranking.Select(r => r.Channel));
        Assert.Equal(new ChannelScore(WifiBand.Ghz24, 11, 0, 0), ranking[0]);
        Assert.Equal(2, ranking[2].AccessPoints);
        Assert.Equal(11, WifiAnalysis.Recommend(aps, aps[0])?.Channel);
        Assert.Null(WifiAnalysis.Recommend([aps[0], aps[3]], aps[0]));

        var tracker = new RoamingTracker();
        var at = DateTimeOffset.UnixEpoch;
        // BSSIDs compare without case, so aa to AA is not a roam, and the move to Guest is not
        // counted either. The readings 20, 10 and 25 give three weak samples, two dead-zone
        // entries and a minimum of 10.
        foreach (var (ssid, bssid, signal) in new[] { ("Home", "aa", 70), ("Home", "AA", 20), ("Home", "aa", 10), ("Home", "bb", 60), ("Guest", "cc", 25) })
            tracker.Add(at, new ConnectionInfo(ssid, bssid, signal, 144_000, 144_000, "802.11ax (Wi-Fi 6)"));
        var roam = Assert.Single(tracker.Roams);
        Assert.Equal(("aa", "bb", 10, 60), (roam.FromBssid, roam.ToBssid, roam.SignalBefore, roam.SignalAfter));
        Assert.Equal((5, 3, 2, 10), (tracker.Samples, tracker.WeakSamples, tracker.DeadZoneEntries, tracker.MinSignal));

        // Read is expected to return null on the machine running these tests.
        Assert.Null(WlanClient.Read());
    }
}
