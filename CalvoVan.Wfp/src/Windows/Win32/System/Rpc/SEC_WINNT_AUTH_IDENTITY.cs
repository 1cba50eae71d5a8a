/*
 * Flags that tell whether credential strings are ANSI or Unicode text.
 */
namespace Windows.Win32.System.Rpc;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
internal enum SEC_WINNT_AUTH_IDENTITY : uint
{
    SEC_WINNT_AUTH_IDENTITY_ANSI = 1u,
    SEC_WINNT_AUTH_IDENTITY_UNICODE = 2u,
}
