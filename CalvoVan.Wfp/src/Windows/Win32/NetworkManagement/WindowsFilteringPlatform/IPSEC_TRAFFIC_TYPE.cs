/*
 * Gives the IPsec traffic mode, transport or tunnel, as an int.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal enum IPSEC_TRAFFIC_TYPE : int
{
    IPSEC_TRAFFIC_TYPE_TRANSPORT = 0,
    IPSEC_TRAFFIC_TYPE_TUNNEL = 1,
    /// <summary>
    /// Sits one past the last mode.
    /// </summary>
    IPSEC_TRAFFIC_TYPE_MAX = 2,
}
