using System.CodeDom.Compiler;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_DISPLAY_DATA0
    {
        internal PWSTR name;

        internal PWSTR description;
    }
}
