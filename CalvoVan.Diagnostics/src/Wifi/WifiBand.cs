/*
 * Wi-Fi frequency bands used to classify a network.
 */
namespace CalvoVan.Diagnostics.Wifi;

public enum WifiBand
{
    Ghz24,
    Ghz5,
    Ghz6
}
