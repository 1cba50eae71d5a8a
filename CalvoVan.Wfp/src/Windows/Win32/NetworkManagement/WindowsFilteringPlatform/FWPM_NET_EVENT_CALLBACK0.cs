using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    [UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
    internal unsafe delegate void FWPM_NET_EVENT_CALLBACK0(
        void* context,
        FWPM_NET_EVENT1* @event);
}
