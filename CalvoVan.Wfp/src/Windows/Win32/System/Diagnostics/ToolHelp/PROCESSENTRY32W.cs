/*
 * Mirrors the Toolhelp process record. dwSize must hold sizeof this struct before Process32FirstW,
 * and the pointer-sized heap field makes that size differ between 32-bit and 64-bit processes.
 */
namespace Windows.Win32.System.Diagnostics.ToolHelp;

/// <summary>One process of a Toolhelp snapshot (tlhelp32.h).</summary>
internal struct PROCESSENTRY32W
{
    internal uint dwSize;
    internal uint cntUsage;
    internal uint th32ProcessID;
    internal nuint th32DefaultHeapID;
    internal uint th32ModuleID;
    internal uint cntThreads;
    internal uint th32ParentProcessID;
    internal int pcPriClassBase;
    internal uint dwFlags;
    internal __char_260 szExeFile;
}
