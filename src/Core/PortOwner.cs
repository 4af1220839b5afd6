using System.Diagnostics;
using LiteVpn.Services;

namespace LiteVpn.Core;

/// <summary>Кто держит локальный TCP-порт.</summary>
public static class PortOwner
{
    /// <summary>Владелец порта: PID, имя и путь к exe, если их удалось узнать.</summary>
    public sealed record Owner(int Pid, string Name, string? Path, bool IsOurCore, bool IsUs)
    {
        public string Describe() => $"{Name} (PID {Pid})";
    }

    /// <summary>null — владельца определить не удалось.</summary>
    public static Owner? Find(int port)
    {
        if (ProcessLookup.PidFor(port, udp: false) is not { } pid) return null;
        string name = ProcessLookup.For(port, udp: false) ?? "?";
        string? path = null;
        try
        {
            using var p = Process.GetProcessById(pid);
            path = p.MainModule?.FileName;
        }
        catch
        {
            // чужой процесс под другой учётной записью не отдаёт путь — хватит имени
        }
        bool ourCore = path is not null
            && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(Paths.XrayExe), StringComparison.OrdinalIgnoreCase);
        return new Owner(pid, name, path, ourCore, pid == Environment.ProcessId);
    }
}
