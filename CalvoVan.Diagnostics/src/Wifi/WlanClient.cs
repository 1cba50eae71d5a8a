/*
 * Reads the first wireless adapter's state through the native WLAN API and assembles it into a
 * WifiSnapshot. Read opens a client handle, enumerates interfaces and can ask for a scan. It then
 * reads the current connection, a per-SSID security table and the BSS list, and joins them: the
 * connected BSSID marks the current access point, and each access point's privacy, authentication
 * and cipher come from the table by SSID. Every API-allocated buffer is released with
 * WlanFreeMemory in a finally block, and the handle is closed last. All decoding reads fixed byte
 * offsets from the returned buffers.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CalvoVan.Diagnostics.Wifi;

/// <summary>
/// Thin managed wrapper over the native WLAN API (wlanapi.dll).
/// </summary>
public static class WlanClient
{
    private const int InterfaceInfoSize = 16 + 512 + 4;

    private const int BssEntrySize = 360;

    private const uint OpcodeCurrentConnection = 7;

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiated, out nint handle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(nint handle, nint reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanScan(nint handle, ref Guid iface, nint ssid, nint ie, nint reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetNetworkBssList(
        nint handle, ref Guid iface, nint ssid, int bssType, [MarshalAs(UnmanagedType.Bool)] bool security, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetAvailableNetworkList(nint handle, ref Guid iface, uint flags, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(
        nint handle, ref Guid iface, uint opcode, nint reserved, out uint size, out nint data, nint opType);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint memory);

    /// <summary>
    /// Reads the current state. Returns <c>null</c> on platforms without
    /// the WLAN API or when the service is not running.
    /// </summary>
    public static WifiSnapshot? Read(bool requestScan = false)
    {
        // Returning here before any wlanapi.dll call means the DllImports are never resolved on
        // other operating systems.
        if (!OperatingSystem.IsWindows())
            return null;

        // Any nonzero result code is treated as failure and yields null.
        if (WlanOpenHandle(2, 0, out _, out nint handle) != 0)
            return null;

        // The outer finally closes the handle on every path, including the early null returns
        // inside.
        try
        {
            if (WlanEnumInterfaces(handle, 0, out nint list) != 0)
                return null;

            try
            {
                // The interface count is the first field of the list; with no adapters there is no
                // snapshot.
                int count = Marshal.ReadInt32(list);

                if (count == 0)
                    return null;

                // Only the first wireless adapter is considered.
                nint iface = list + 8;
                // The first interface entry starts 8 bytes into the list: a 16-byte GUID, then a
                // name read as up to 256 UTF-16 characters and cut at the first NUL.
                var guid = Marshal.PtrToStructure<Guid>(iface);
                string name = Marshal.PtrToStringUni(iface + 16, 256).Split('\0')[0];

                // Only the request is made and its result code is discarded; the lists read below
                // are whatever the service holds at that moment.
                if (requestScan)
                    _ = WlanScan(handle, ref guid, 0, 0, 0);

                // The order matters: the connection is read first so its BSSID is known, and
                // security before access points, because ReadAccessPoints looks security up by
                // SSID.
                var connection = ReadConnection(handle, ref guid, out string? connectedBssid);
                var security = ReadSecurity(handle, ref guid);
                var access = ReadAccessPoints(handle, ref guid, connectedBssid, security);

                return new WifiSnapshot(name, connection, access);
            }
            finally
            {
                // This runs only after the GUID and name have been copied into managed values.
                WlanFreeMemory(list);
            }
        }
        finally
        {
            _ = WlanCloseHandle(handle, 0);
        }
    }

    private static ConnectionInfo? ReadConnection(nint handle, ref Guid iface, out string? bssid)
    {
        // This is set up front so the out value is null whenever no connection is returned.
        bssid = null;

        if (WlanQueryInterface(handle, ref iface, OpcodeCurrentConnection, 0, out _, out nint data, 0) != 0)
            return null;

        // The finally frees the buffer even when the state check below returns null.
        try
        {
            // WLAN_CONNECTION_ATTRIBUTES: interface state (1 = connected),
            // connection mode and a 256-character profile name, then
            // WLAN_ASSOCIATION_ATTRIBUTES at offset 520.
            if (Marshal.ReadInt32(data) != 1)
                return null;

            nint conn = data + 520;
            string ssid = ReadSsid(conn);
            byte[] mac = new byte[6];
            // The six BSSID bytes become colon-separated uppercase hex through FormatMac, the same
            // format ReadAccessPoints uses, so the two can be matched.
            Marshal.Copy(conn + 40, mac, 0, 6);
            bssid = FormatMac(mac);
            int phy = Marshal.ReadInt32(conn + 48);
            int signalQuality = Marshal.ReadInt32(conn + 56);
            // These are read as signed 32-bit values and reinterpreted, so values above
            // int.MaxValue stay positive.
            uint rx = (uint)Marshal.ReadInt32(conn + 60);
            uint tx = (uint)Marshal.ReadInt32(conn + 64);

            return new ConnectionInfo(ssid, bssid, signalQuality, rx, tx, PhyName(phy));
        }
        finally
        {
            WlanFreeMemory(data);
        }
    }

    private static List<AccessPoint> ReadAccessPoints(
        nint handle, ref Guid iface, string? connectedBssid,
        IReadOnlyDictionary<string, (bool privacy, string authentication, string cipher)> securityBySsid)
    {
        var result = new List<AccessPoint>();

        // On failure an empty list is returned, so the snapshot is still built with a connection
        // but no access points.
        if (WlanGetNetworkBssList(handle, ref iface, 0, /*dot11_BSS_type_any*/ 3, false, 0, out nint list) != 0)
            return result;

        try
        {
            int count = Marshal.ReadInt32(list + 4);

            for (int i = 0; i < count; i++)
            {
                // The count sits at offset 4 and entries start at offset 8, BssEntrySize bytes
                // apart; for example, entry 2 starts at list + 8 + 720 = list + 728.
                nint entry = list + 8 + i * BssEntrySize;

                byte[] mac = new byte[6];
                Marshal.Copy(entry + 40, mac, 0, 6);
                string bssid = FormatMac(mac);
                string ssid = ReadSsid(entry);
                int rssi = Marshal.ReadInt32(entry + 56);
                int linkQuality = Marshal.ReadInt32(entry + 60);
                // This is the centre frequency in kilohertz; WifiAnalysis.ChannelFromFrequency
                // turns, for example, 2437000 into (2437000 - 2407000) / 5000 = 6.
                int khz = Marshal.ReadInt32(entry + 92);

                // An SSID absent from the security table gets null privacy and "Unknown" for both
                // names; DecodeSecurityList skips blank SSIDs, so blank SSIDs always land here.
                var security = securityBySsid.TryGetValue(ssid, out var s)
                    ? (Privacy: (bool?)s.privacy, s.authentication, s.cipher)
                    : (Privacy: null, "Unknown", "Unknown");

                result.Add(new AccessPoint(
                    ssid,
                    bssid,
                    rssi,
                    linkQuality,
                    khz,
                    connectedBssid is not null
                        && string.Equals(bssid, connectedBssid, StringComparison.OrdinalIgnoreCase),
                    security.Privacy,
                    security.authentication,
                    security.cipher));
            }
        }
        finally
        {
            WlanFreeMemory(list);
        }

        return result;
    }

    private static Dictionary<string, (bool privacy, string authentication, string cipher)> ReadSecurity(
        nint handle, ref Guid iface)
    {
        // The ordinal comparer treats SSIDs that differ only in case as separate networks.
        var result = new Dictionary<string, (bool, string, string)>(StringComparer.Ordinal);

        if (WlanGetAvailableNetworkList(handle, ref iface, 0, 0, out nint list) != 0)
            return result;

        try
        {
            return DecodeSecurityList(list);
        }
        finally
        {
            WlanFreeMemory(list);
        }
    }

    /// <summary>
    /// Decodes the array of <c>WLAN_AVAILABLE_NETWORK</c> structures
    /// that <c>WlanGetAvailableNetworkList</c> returns.
    /// </summary>
    private static Dictionary<string, (bool privacy, string authentication, string cipher)> DecodeSecurityList(nint list)
    {
        var result = new Dictionary<string, (bool privacy, string authentication, string cipher)>(StringComparer.Ordinal);

        // The count is clamped to 0..4096 so that a bad header cannot drive the loop far beyond
        // the buffer.
        int count = Math.Clamp(Marshal.ReadInt32(list), 0, 4096);

        for (int i = 0; i < count; i++)
        {
            // Each entry is 628 bytes after an 8-byte header.
            nint entry = list + 8 + i * 628;

            // WLAN_AVAILABLE_NETWORK: SSID at offset 512, privacy flag at
            // 608 (after the signal quality), default auth 612, then
            // default cipher 616.
            string ssid = ReadSsid(entry + 512);

            if (string.IsNullOrWhiteSpace(ssid))
                continue;

            bool privacy = Marshal.ReadInt32(entry + 608) != 0;
            int authentication = Marshal.ReadInt32(entry + 612);
            int cipher = Marshal.ReadInt32(entry + 616);

            // An open reading is replaced by a later secured one. A first secured reading is kept
            // over any later one, so between two secured readings the first one's authentication
            // and cipher win.
            var security = (privacy, AuthenticationName(authentication), CipherName(cipher));
            // The same SSID can appear as both a 2.4 and a 5 GHz network;
            // keep the most secure reading for it.
            if (!result.TryGetValue(ssid, out var existing) || (privacy && !existing.privacy))
                result[ssid] = security;
        }

        return result;
    }

    /// <summary>
    /// Unlisted codes keep their number visible; for example, 5 becomes "Authentication (5)".
    /// </summary>
    private static string AuthenticationName(int value) => value switch
    {
        1 => "Open",
        2 => "Shared / WEP",
        3 => "WPA-Enterprise",
        4 => "WPA-Personal",
        6 => "WPA2-Enterprise",
        7 => "WPA2-Personal",
        8 => "WPA3-Enterprise (192-bit)",
        9 => "WPA3-Personal",
        10 => "OWE (Enhanced Open)",
        11 => "WPA3-Enterprise",
        _ => $"Authentication ({value})",
    };

    private static string CipherName(int value) => value switch
    {
        0 => "None",
        1 => "WEP-40",
        2 => "TKIP",
        4 => "AES (CCMP)",
        5 => "WEP-104",
        6 => "BIP",
        8 => "GCMP",
        9 => "GCMP-256",
        10 => "CCMP-256",
        _ => $"Cipher ({value})",
    };

    private static string ReadSsid(nint structure)
    {
        // The length is clamped to 0..32: a stored 40 copies 32 bytes and a negative value copies
        // none. Invalid UTF-8 bytes decode to replacement characters.
        int length = Math.Clamp(Marshal.ReadInt32(structure), 0, 32);
        var bytes = new byte[length];
        Marshal.Copy(structure + 4, bytes, 0, length);

        return Encoding.UTF8.GetString(bytes);
    }

    private static string FormatMac(byte[] mac) => string.Join(':', mac.Select(b => b.ToString("X2")));

    /// <summary>
    /// Unlisted PHY types show as a dash.
    /// </summary>
    private static string PhyName(int phy) => phy switch
    {
        4 => "802.11a",
        5 => "802.11b",
        6 => "802.11g",
        7 => "802.11n (Wi-Fi 4)",
        8 => "802.11ac (Wi-Fi 5)",
        9 => "802.11ad",
        10 => "802.11ax (Wi-Fi 6)",
        11 => "802.11be (Wi-Fi 7)",
        _ => "—",
    };

}
