using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_NET_EVENT1
    {
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_IKEEXT_MM_FAILURE1* ikeMmFailure;

            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_IKEEXT_QM_FAILURE0* ikeQmFailure;

            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_IKEEXT_EM_FAILURE1* ikeEmFailure;

            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_CLASSIFY_DROP1* classifyDrop;

            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_IPSEC_KERNEL_DROP0* ipsecDrop;

            [FieldOffset(0)]
            internal unsafe FWPM_NET_EVENT_IPSEC_DOSP_DROP0* idpDrop;
        }

        internal FWPM_NET_EVENT_HEADER1 header;

        internal FWPM_NET_EVENT_TYPE type;

        internal FWPM_NET_EVENT1._Anonymous_e__Union Anonymous;
    }
}
