/*
 * Pairs a pointer to a security identifier with a 32-bit word of attribute flags.
 */
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Security;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal struct SID_AND_ATTRIBUTES
{
    internal PSID Sid;
    internal uint Attributes;
}
