namespace CalvoVan.Wfp;

/// <summary>One process of a process list: its id, its parent's id and its image path (null when unreadable).</summary>
internal readonly record struct ProcessEntry(uint Id, uint ParentId, string? Image);

/// <summary>
/// The platform-free part of the process tree: which programs are too broad for the child option,
/// and which images descend from a program in a process list.
/// </summary>
public static class ProcessTreeLogic
{
    // Shells, launchers and service hosts: their "children" are whatever the user or system starts.
    private static readonly HashSet<string> Broad = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "WindowsTerminal.exe",
        "wt.exe", "OpenConsole.exe", "conhost.exe", "bash.exe", "wsl.exe", "svchost.exe", "services.exe",
        "wininit.exe", "winlogon.exe", "userinit.exe", "sihost.exe", "taskhostw.exe", "taskeng.exe",
        "rundll32.exe", "dllhost.exe", "wscript.exe", "cscript.exe", "mshta.exe", "RuntimeBroker.exe",
    };

    /// <summary>
    /// True for launchers and shells that start unrelated programs, whose descendants are therefore
    /// not "its" child programs.
    /// </summary>
    public static bool IsTooBroad(string path)
    {
        // Windows paths use backslashes, which Path.GetFileName does not split off Windows.
        string fileName = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        return Broad.Contains(fileName);
    }

    /// <summary>
    /// The distinct images of every process descending from a process whose image is
    /// <paramref name="applicationPath"/>, in the order they are found, without that image itself.
    /// </summary>
    internal static IReadOnlyList<string> DescendantImages(IReadOnlyList<ProcessEntry> processes, string applicationPath)
    {
        var children = processes.Where(p => p.Id != p.ParentId).ToLookup(p => p.ParentId);
        var queue = new Queue<uint>(processes
            .Where(p => string.Equals(p.Image, applicationPath, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Id));
        var seen = new HashSet<uint>(queue);
        var images = new List<string>();
        while (queue.TryDequeue(out uint id))
        {
            foreach (ProcessEntry child in children[id])
            {
                if (!seen.Add(child.Id))
                    continue;
                queue.Enqueue(child.Id);
                if (child.Image is { } image
                    && !string.Equals(image, applicationPath, StringComparison.OrdinalIgnoreCase)
                    && !images.Contains(image, StringComparer.OrdinalIgnoreCase))
                {
                    images.Add(image);
                }
            }
        }
        return images;
    }
}
