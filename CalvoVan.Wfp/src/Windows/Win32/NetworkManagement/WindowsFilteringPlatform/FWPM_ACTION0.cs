using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_ACTION0
    {
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal Guid filterType;

            [FieldOffset(0)]
            internal Guid calloutKey;
        }

        internal FWP_ACTION_TYPE type;

        internal FWPM_ACTION0._Anonymous_e__Union Anonymous;
    }
}
