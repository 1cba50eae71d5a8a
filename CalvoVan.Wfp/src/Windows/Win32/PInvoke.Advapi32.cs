/*
 * Declares the advapi32 entry points that open the service control manager and a service, read a
 * service's extended configuration, and turn a security descriptor string into a binary descriptor
 * and measure its length. Both handle-returning calls give back a CloseServiceHandleSafeHandle, so
 * disposing it closes the handle through CloseServiceHandle.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Services;

namespace Windows.Win32;

/// <summary>advapi32.dll: the service control manager and security descriptors.</summary>
internal static unsafe partial class PInvoke
{
    /// <summary>
    /// SetLastError lets a caller read the Win32 error when the returned handle is invalid (zero).
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern CloseServiceHandleSafeHandle OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern CloseServiceHandleSafeHandle OpenService(CloseServiceHandleSafeHandle hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL CloseServiceHandle(nint hSCObject);

    /// <summary>
    /// Takes a raw SC_HANDLE rather than the safe handle. A buffer that is too small fails and
    /// reports the needed size through pcbBytesNeeded.
    /// </summary>
    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL QueryServiceConfig2W(SC_HANDLE hService, SERVICE_CONFIG dwInfoLevel, byte* lpBuffer, uint cbBufSize, uint* pcbBytesNeeded);

    /// <summary>
    /// The descriptor written to SecurityDescriptor is local memory, which is released with
    /// LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern BOOL ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor, uint StringSDRevision, out PSECURITY_DESCRIPTOR SecurityDescriptor, out uint SecurityDescriptorSize);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    internal static extern uint GetSecurityDescriptorLength(PSECURITY_DESCRIPTOR pSecurityDescriptor);
}
