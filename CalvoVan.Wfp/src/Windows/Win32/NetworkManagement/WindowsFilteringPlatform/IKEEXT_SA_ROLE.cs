/*
 * Gives the local side's role in an IKE security association.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal enum IKEEXT_SA_ROLE : int
{
    IKEEXT_SA_ROLE_INITIATOR = 0,
    IKEEXT_SA_ROLE_RESPONDER = 1,
    /// <summary>
    /// Equals the count of real roles.
    /// </summary>
    IKEEXT_SA_ROLE_MAX = 2,
}
