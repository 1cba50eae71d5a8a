using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using CalvoVan.Core.Results;

namespace CalvoVan.Network.Connections;

/// <summary>One TCP connection from the operating system's table.</summary>
/// <param name="LocalIp">Local address.</param>
/// <param name="LocalPort">Local port.</param>
/// <param name="RemoteIp">Remote address.</param>
/// <param name="RemotePort">Remote port (0 for listeners).</param>
/// <param name="ProcessId">Owning process, 0 when unknown.</param>
/// <param name="ProcessName">Owning process name, null when unknown.</param>
/// <param name="State">TCP state, numbered as the IP Helper API numbers it.</param>
public sealed record TcpConnectionInfo(
    string LocalIp, int LocalPort, string RemoteIp, int RemotePort, int ProcessId, string? ProcessName, TcpState State);

/// <summary>Reads this machine's TCP connection table: the IP Helper API on Windows, /proc elsewhere.</summary>
public sealed class ConnectionTableService
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;

    // /proc/net/tcp state codes 1..11 in the order the kernel numbers them.
    private static readonly TcpState[] LinuxStates =
    [
        TcpState.Unknown, TcpState.Established, TcpState.SynSent, TcpState.SynReceived, TcpState.FinWait1,
        TcpState.FinWait2, TcpState.TimeWait, TcpState.Closed, TcpState.CloseWait, TcpState.LastAck,
        TcpState.Listen, TcpState.Closing
    ];

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[]? table, ref int size, bool order, int family, int tableClass, uint reserved);

    /// <summary>Every IPv4 and IPv6 TCP connection with its owning process; fails with CONNECTION_TABLE_UNAVAILABLE.</summary>
    public Result<IReadOnlyList<TcpConnectionInfo>> GetTcpConnections()
    {
        try
        {
            var rows = OperatingSystem.IsWindows()
                ? ReadWindows(AfInet).Concat(ReadWindows(AfInet6)).ToList()
                : ReadLinux().ToList();
            var names = new Dictionary<int, string?>();
            return rows.Select(r => r with { ProcessName = NameOf(r.ProcessId, names) }).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Result<IReadOnlyList<TcpConnectionInfo>>.Failure("CONNECTION_TABLE_UNAVAILABLE", exception.Message);
        }
    }

    private static List<TcpConnectionInfo> ReadWindows(int family)
    {
        var size = 0;
        byte[]? table = null;
        uint status;
        while ((status = GetExtendedTcpTable(table, ref size, false, family, TcpTableOwnerPidAll, 0)) == 122)
            table = new byte[size];
        if (status != 0 || table is null)
            throw new Win32Exception((int)status);

        var v4 = family == AfInet;
        var rowSize = v4 ? 24 : 56;
        var length = v4 ? 4 : 16;
        // MIB_TCPROW_OWNER_PID: state, local addr, local port, remote addr, remote port, pid.
        // MIB_TCP6ROW_OWNER_PID: local addr[16], scope, port, remote addr[16], scope, port, state, pid.
        var (local, localPort, remote, remotePort, state, pid) = v4 ? (4, 8, 12, 16, 0, 20) : (0, 20, 24, 44, 48, 52);
        var rows = new List<TcpConnectionInfo>();
        for (var i = 0; i < BitConverter.ToInt32(table, 0); i++)
        {
            var row = 4 + (i * rowSize);
            rows.Add(new TcpConnectionInfo(
                new IPAddress(table.AsSpan(row + local, length)).ToString(), (table[row + localPort] << 8) | table[row + localPort + 1],
                new IPAddress(table.AsSpan(row + remote, length)).ToString(), (table[row + remotePort] << 8) | table[row + remotePort + 1],
                BitConverter.ToInt32(table, row + pid), null, (TcpState)BitConverter.ToInt32(table, row + state)));
        }
        return rows;
    }

    private static IEnumerable<TcpConnectionInfo> ReadLinux()
    {
        var owners = SocketOwners();
        foreach (var file in new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists))
        {
            // sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode ...
            foreach (var line in File.ReadLines(file).Skip(1))
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 10)
                    continue;
                var local = f[1].Split(':');
                var remote = f[2].Split(':');
                var state = int.Parse(f[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                yield return new TcpConnectionInfo(
                    ParseProcAddress(local[0]).ToString(), int.Parse(local[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    ParseProcAddress(remote[0]).ToString(), int.Parse(remote[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    owners.GetValueOrDefault(f[9]), null, state < LinuxStates.Length ? LinuxStates[state] : TcpState.Unknown);
            }
        }
    }

    /// <summary>Socket inode to owning process id, from the links under /proc/[pid]/fd.</summary>
    private static Dictionary<string, int> SocketOwners()
    {
        var owners = new Dictionary<string, int>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid))
                continue;
            try
            {
                foreach (var fd in Directory.EnumerateFiles(Path.Combine(directory, "fd")))
                {
                    if (new FileInfo(fd).LinkTarget is { } target && target.StartsWith("socket:[", StringComparison.Ordinal))
                        owners.TryAdd(target[8..^1], pid);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The process ended or is not ours to read; its sockets stay without an owner.
            }
        }
        return owners;
    }

    /// <summary>Decodes a /proc/net address (hex 32-bit words, each in host byte order); IPv4-mapped ones as IPv4.</summary>
    internal static IPAddress ParseProcAddress(string hex)
    {
        var bytes = Convert.FromHexString(hex);
        if (BitConverter.IsLittleEndian)
        {
            for (var i = 0; i < bytes.Length; i += 4)
                Array.Reverse(bytes, i, 4);
        }
        var address = new IPAddress(bytes);
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    private static string? NameOf(int pid, Dictionary<int, string?> names)
    {
        if (pid <= 0)
            return null;
        if (names.TryGetValue(pid, out var known))
            return known;
        try
        {
            using var process = Process.GetProcessById(pid);
            return names[pid] = process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return names[pid] = null;
        }
    }
}
