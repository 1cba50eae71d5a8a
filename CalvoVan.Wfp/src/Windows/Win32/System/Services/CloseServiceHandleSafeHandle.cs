using System.Runtime.InteropServices;

namespace Windows.Win32.System.Services;

/// <summary>A service control manager or service handle, closed with CloseServiceHandle.</summary>
internal sealed class CloseServiceHandleSafeHandle : SafeHandle
{
    /// <summary>Creates an empty handle for the marshaller to fill.</summary>
    public CloseServiceHandleSafeHandle()
        : base(nint.Zero, ownsHandle: true)
    {
    }

    /// <inheritdoc />
    public override bool IsInvalid => handle == nint.Zero;

    /// <inheritdoc />
    protected override bool ReleaseHandle() => PInvoke.CloseServiceHandle(handle);
}
