using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.System.Diagnostics.ToolHelp;

namespace CalvoVan.Wfp;

/// <summary>
/// The live process tree from the Windows process snapshot (Toolhelp), with each process's full
/// image path. Where no snapshot can be read - off Windows, or when Windows refuses - it throws
/// <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class SystemProcessTree : IProcessTree
{
    private const uint SnapProcess = 0x2;                   // TH32CS_SNAPPROCESS
    private const uint QueryLimitedInformation = 0x1000;    // PROCESS_QUERY_LIMITED_INFORMATION

    /// <inheritdoc />
    public IReadOnlyList<string> DescendantImages(string applicationPath) =>
        ProcessTreeLogic.DescendantImages(Snapshot(), applicationPath);

    private static unsafe List<ProcessEntry> Snapshot()
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("the process list can only be read on Windows");

        using SafeFileHandle snapshot = PInvoke.CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot.IsInvalid)
            throw new InvalidOperationException("the process snapshot failed: " + new Win32Exception().Message);

        var processes = new List<ProcessEntry>();
        PROCESSENTRY32W entry = default;
        entry.dwSize = (uint)sizeof(PROCESSENTRY32W);
        for (bool more = PInvoke.Process32FirstW(snapshot, &entry); more; more = PInvoke.Process32NextW(snapshot, &entry))
        {
            processes.Add(new ProcessEntry(entry.th32ProcessID, entry.th32ParentProcessID, ImagePath(entry.th32ProcessID)));
        }
        return processes;
    }

    /// <summary>The full Win32 image path of a process, or null when it cannot be opened.</summary>
    private static unsafe string? ImagePath(uint processId)
    {
        using SafeFileHandle process = PInvoke.OpenProcess(QueryLimitedInformation, false, processId);
        if (process.IsInvalid)
            return null;
        char* buffer = stackalloc char[1024];
        uint size = 1024;
        return PInvoke.QueryFullProcessImageNameW(process, 0, buffer, &size) ? new string(buffer, 0, (int)size) : null;
    }
}
