namespace CalvoVan.Diagnostics.Wifi;

/// <summary>
/// Everything Wi-Fi that could be read from Windows in one instant.
/// </summary>
/// <param name="AdapterName">Friendly name of the wireless adapter, e.g. "Wi-Fi".</param>
/// <param name="Connection">The connection now, or <c>null</c> when not connected.</param>
/// <param name="AccessPoints">Access points visible in the scan this snapshot is built from.</param>
public sealed record WifiSnapshot(
    string AdapterName,
    ConnectionInfo? Connection,
    IReadOnlyList<AccessPoint> AccessPoints);
