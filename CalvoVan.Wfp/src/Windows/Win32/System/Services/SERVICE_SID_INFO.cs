/*
 * Wraps one unsigned value that selects the kind of SID given to a service.
 */
namespace Windows.Win32.System.Services;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal struct SERVICE_SID_INFO
{
    internal uint dwServiceSidType;
}
