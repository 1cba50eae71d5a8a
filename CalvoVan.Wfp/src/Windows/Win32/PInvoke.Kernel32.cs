/*
 * Declares the kernel32 calls that free local memory, walk a process snapshot and read each
 * process's image path. A SafeFileHandle wraps both the snapshot and the process handle, so
 * disposal closes them, and IsInvalid covers both failure values, zero and minus one.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;

namespace Windows.Win32;

/// <summary>kernel32.dll: local memory, and the process snapshot with each process's image path.</summary>
internal static unsafe partial class PInvoke
{
    /// <summary>
    /// Returns null on success and the same handle on failure.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern HLOCAL LocalFree(HLOCAL hMem);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern SafeFileHandle CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL Process32FirstW(SafeFileHandle hSnapshot, PROCESSENTRY32W* lppe);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL Process32NextW(SafeFileHandle hSnapshot, PROCESSENTRY32W* lppe);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern SafeFileHandle OpenProcess(uint dwDesiredAccess, BOOL bInheritHandle, uint dwProcessId);

    /// <summary>
    /// lpdwSize goes in as the buffer length in characters and comes back as the count written, not
    /// counting the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL QueryFullProcessImageNameW(SafeFileHandle hProcess, uint dwFlags, char* lpExeName, uint* lpdwSize);
}
