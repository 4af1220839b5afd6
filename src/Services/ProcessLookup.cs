using System.Diagnostics;
using System.Runtime.InteropServices;
using LiteVpn.Core;

namespace LiteVpn.Services;

/// <summary>
/// Resolves local ports to process names from the IPv4 TCP and UDP owner tables.
/// </summary>
public static class ProcessLookup
{
    const int AF_INET = 2;
    const int TCP_TABLE_OWNER_PID_ALL = 5;

    static readonly TimeSpan TableTtl = TimeSpan.FromMilliseconds(700);
    static readonly TimeSpan NameTtl = TimeSpan.FromSeconds(30);
    static readonly object Gate = new();
    static readonly Dictionary<int, int> Tcp = new();
    static readonly Dictionary<int, int> Udp = new();
    static readonly Dictionary<int, string?> Names = new();
    static DateTime _tablesAt = DateTime.MinValue;
    static DateTime _namesAt = DateTime.MinValue;

    // Хостовый порт - старший отсюда, младший оттуда: сравнивать порты в
    // сетевом порядке байт без перестановки пар = никогда не найти.
    public static int HostPort(uint networkOrder) =>
        ((int)networkOrder & 0xFF) << 8 | (int)(networkOrder >> 8) & 0xFF;

    public static string? For(int localPort, bool udp)
    {
        try
        {
            if (PidFor(localPort, udp) is not { } pid) return null;
            lock (Gate) return NameOf(pid);
        }
        catch { return null; }
    }

    /// <summary>PID владельца локального порта; null — не найден.</summary>
    public static int? PidFor(int localPort, bool udp)
    {
        // Ports outside 1..65535 return null without touching the tables.
        if (localPort <= 0 || localPort > 65535) return null;
        try
        {
            lock (Gate)
            {
                var map = udp ? Udp : Tcp;
                // The tables are read again once they are 700 ms old, on a hit as on a miss, so a
                // port reused by another process is not credited to the old one. Misses in between
                // return null, even for a port that has just opened.
                if (DateTime.UtcNow - _tablesAt >= TableTtl) Refresh();
                if (!map.TryGetValue(localPort, out var pid)) return null;
                return pid;
            }
        }
        catch { return null; }
    }

    static void Refresh()
    {
        // The timestamp is set before reading, so a failed read still holds off the next refresh.
        _tablesAt = DateTime.UtcNow;
        Tcp.Clear();
        foreach (var (port, pid) in ReadTcp()) Tcp[port] = pid;
        Udp.Clear();
        foreach (var (port, pid) in ReadUdp()) Udp[port] = pid;
    }

    static string? NameOf(int pid)
    {
        // The whole name cache is cleared every 30 seconds so that reused PIDs pick up current
        // names.
        if (DateTime.UtcNow - _namesAt > NameTtl) { Names.Clear(); _namesAt = DateTime.UtcNow; }
        if (Names.TryGetValue(pid, out var name)) return name;
        string? result = null;
        try
        {
            using var p = Process.GetProcessById(pid);
            // ProcessName has no extension, so ".exe" is appended.
            result = p.ProcessName + ".exe";
        }
        catch { }
        // Failed lookups are not cached and are retried on the next call.
        if (result is not null) Names[pid] = result;
        return result;
    }

    static IEnumerable<(int port, int pid)> ReadTcp()
    {
        var size = 0;
        // The first call passes no buffer and only obtains the required size.
        Native.GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (size <= 0) yield break;

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            uint rc;
            // A connection opened since the size query makes the table larger: the call gives the
            // new size with ERROR_INSUFFICIENT_BUFFER, and the buffer grows to it.
            while ((rc = Native.GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0)) == 122)
                buffer = Marshal.ReAllocHGlobal(buffer, size);
            if (rc != 0)
                yield break;
            int count = Marshal.ReadInt32(buffer), rowSize = Marshal.SizeOf<Native.MIB_TCPROW_OWNER_PID>();
            for (int i = 0; i < count; i++)
            {
                // Rows follow the 4-byte entry count.
                var row = Marshal.PtrToStructure<Native.MIB_TCPROW_OWNER_PID>(buffer + 4 + i * rowSize);
                yield return (HostPort(row.localPort), (int)row.owningPid);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    static IEnumerable<(int port, int pid)> ReadUdp()
    {
        var size = 0;
        Native.GetExtendedUdpTable(IntPtr.Zero, ref size, false, AF_INET, 1 /* UDP_TABLE_OWNER_PID */, 0);
        if (size <= 0) yield break;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            uint rc;
            while ((rc = Native.GetExtendedUdpTable(buffer, ref size, false, AF_INET, 1, 0)) == 122)
                buffer = Marshal.ReAllocHGlobal(buffer, size);
            if (rc != 0) yield break;
            int count = Marshal.ReadInt32(buffer), rowSize = Marshal.SizeOf<Native.MIB_UDPROW_OWNER_PID>();
            for (int i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<Native.MIB_UDPROW_OWNER_PID>(buffer + 4 + i * rowSize);
                yield return (HostPort(row.localPort), (int)row.owningPid);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
