using System;
using System.CodeDom.Compiler;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct FWPM_FILTER_CONDITION0
    {
        internal Guid fieldKey;

        internal FWP_MATCH_TYPE matchType;

        internal FWP_CONDITION_VALUE0 conditionValue;
    }
}
