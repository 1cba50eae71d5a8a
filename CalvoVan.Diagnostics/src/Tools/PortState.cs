/*
 * Classification of a probed port: open, closed or filtered.
 */
namespace CalvoVan.Diagnostics.Tools;

public enum PortState
{
    Open,
    Closed,
    Filtered
}
