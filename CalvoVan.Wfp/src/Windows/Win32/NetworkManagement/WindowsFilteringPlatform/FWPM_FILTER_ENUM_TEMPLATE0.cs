using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_FILTER_ENUM_TEMPLATE0
    {
        internal unsafe Guid* providerKey;

        internal Guid layerKey;

        internal FWP_FILTER_ENUM_TYPE enumType;

        internal uint flags;

        internal unsafe FWPM_PROVIDER_CONTEXT_ENUM_TEMPLATE0* providerContextTemplate;

        internal uint numFilterConditions;

        internal unsafe FWPM_FILTER_CONDITION0* filterCondition;

        internal uint actionMask;

        internal unsafe Guid* calloutKey;
    }
}
