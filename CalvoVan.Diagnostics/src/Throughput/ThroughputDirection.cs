/*
 * Direction of a throughput measurement: data sent up or received down.
 */
namespace CalvoVan.Diagnostics.Throughput;

public enum ThroughputDirection
{
    Upload,
    Download
}
