/*
 * Says where an IPsec failure arose: nowhere, the local side, or the peer.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal enum IPSEC_FAILURE_POINT : int
{
    IPSEC_FAILURE_NONE = 0,
    IPSEC_FAILURE_ME = 1,
    IPSEC_FAILURE_PEER = 2,
    /// <summary>
    /// Equals the count of real values.
    /// </summary>
    IPSEC_FAILURE_POINT_MAX = 3,
}
