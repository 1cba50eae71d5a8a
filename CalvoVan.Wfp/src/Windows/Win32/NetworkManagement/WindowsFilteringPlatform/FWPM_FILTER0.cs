using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_FILTER0
    {
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal ulong rawContext;

            [FieldOffset(0)]
            internal Guid providerContextKey;
        }

        internal Guid filterKey;

        internal FWPM_DISPLAY_DATA0 displayData;

        internal FWPM_FILTER_FLAGS flags;

        internal unsafe Guid* providerKey;

        internal FWP_BYTE_BLOB providerData;

        internal Guid layerKey;

        internal Guid subLayerKey;

        internal FWP_VALUE0 weight;

        internal uint numFilterConditions;

        internal unsafe FWPM_FILTER_CONDITION0* filterCondition;

        internal FWPM_ACTION0 action;

        internal FWPM_FILTER0._Anonymous_e__Union Anonymous;

        internal unsafe Guid* reserved;

        internal ulong filterId;

        internal FWP_VALUE0 effectiveWeight;
    }
}
