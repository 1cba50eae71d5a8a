namespace CalvoVan.Diagnostics.Wifi;

/// <summary>
/// Channel and quality math. Pure functions, no I/O.
/// </summary>
public static class WifiAnalysis
{
    /// <summary>
    /// Converts a centre frequency to its channel number.
    /// </summary>
    public static int ChannelFromFrequency(int kilohertz)
    {
        // 2.4 GHz: channels are 5 MHz apart from 2407 MHz.
        // 5 GHz:   channel n is 5000 + 5 * n MHz, 5160..5885.
        // 6 GHz:   channel n is 5950 + 5 * n MHz.
        if (kilohertz == 2484000)
            return 14;

        if (kilohertz is >= 2412000 and <= 2472000)
            return (kilohertz - 2407000) / 5000;

        if (kilohertz is >= 5160000 and <= 5885000)
            return (kilohertz - 5000000) / 5000;

        if (kilohertz is >= 5955000 and <= 7115000)
            return (kilohertz - 5950000) / 5000;

        return 0;
    }

    /// <summary>
    /// Converts RSSI (-100..-50 dBm) to the familiar 0..100 percentage.
    /// </summary>
    public static int PercentFromRssi(int rssi) => Math.Clamp(2 * (rssi + 100), 0, 100);

    /// <summary>
    /// How much interference an access point contributes at a channel,
    /// from 0 (none) to 1 (co-channel).
    /// </summary>
    /// <remarks>
    /// 2.4 GHz channels are spaced 5 MHz apart but are 20 MHz wide, so
    /// neighbours overlap heavily and only channels 1, 6 and 11 are
    /// mutually non-overlapping. 5 GHz channels do not overlap at all.
    /// </remarks>
    private static double Interference(AccessPoint ap, WifiBand band, int channel)
    {
        if (ap.Band != band)
            return 0;

        int distance = Math.Abs(ap.Channel - channel);

        double separation = band switch
        {
            WifiBand.Ghz24 => distance switch
            {
                0 => 1.0,
                1 => 0.8,
                2 => 0.6,
                3 => 0.4,
                4 => 0.2,
                _ => 0.0,
            },
            _ => distance == 0 ? 1.0 : 0.0,
        };

        // Stronger neighbours hurt more than distant ones.
        double strength = Math.Clamp((ap.Rssi + 95) / 65d, 0.02, 1);
        return separation * strength;
    }

    /// <summary>
    /// Ranks every channel of a band by how much free room it would give.
    /// </summary>
    public static IReadOnlyList<ChannelScore> RankChannels(
        IReadOnlyList<AccessPoint> accessPoints,
        WifiBand band)
    {
        var channels = band switch
        {
            WifiBand.Ghz24 => (IEnumerable<int>)new[] { 1, 6, 11 },
            WifiBand.Ghz5 => accessPoints.Where(a => a.Band == band)
                                          .Select(a => a.Channel)
                                          .Concat([36, 40, 44, 48, 149, 153, 157, 161])
                                          .Distinct(),
            _ => accessPoints.Where(a => a.Band == band)
                              .Select(a => a.Channel)
                              .Distinct(),
        };

        return [.. channels.Select(channel => new ChannelScore(
            band,
            channel,
            Math.Round(accessPoints.Sum(ap => Interference(ap, band, channel)), 3),
            accessPoints.Count(ap => ap.Band == band && ap.Channel == channel)))
            .OrderBy(s => s.Load)
            .ThenBy(s => s.Channel)];
    }

    /// <summary>
    /// The best channel to move to, or <c>null</c> if the current one is
    /// already within a small margin of the best.
    /// </summary>
    public static ChannelScore? Recommend(IReadOnlyList<AccessPoint> accessPoints, AccessPoint current)
    {
        var others = accessPoints.Where(a => a.Bssid != current.Bssid).ToList();
        var ranking = RankChannels(others, current.Band);

        if (ranking.Count == 0)
            return null;

        double currentLoad = ranking.FirstOrDefault(r => r.Channel == current.Channel)?.Load
            ?? others.Sum(a => Interference(a, current.Band, current.Channel));

        ChannelScore best = ranking[0];

        if (best.Channel == current.Channel || best.Load + 0.3 >= currentLoad)
            return null;

        return best;
    }
}
