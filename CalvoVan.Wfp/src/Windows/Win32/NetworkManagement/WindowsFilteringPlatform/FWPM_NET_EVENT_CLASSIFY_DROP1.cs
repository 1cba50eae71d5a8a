using System.CodeDom.Compiler;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_NET_EVENT_CLASSIFY_DROP1
    {
        internal ulong filterId;

        internal ushort layerId;

        internal uint reauthReason;

        internal uint originalProfile;

        internal uint currentProfile;

        internal uint msFwpDirection;

        internal BOOL isLoopback;
    }
}
