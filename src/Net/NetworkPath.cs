using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LiteVpn.Net;

/// <summary>
/// Физические сетевые адаптеры со шлюзом.
///
/// Нужны ОБА конца: адрес для <c>Bind</c> (чтобы поток ушёл именно через этот
/// адаптер) и его индекс (для <c>IP_UNICAST_IF</c> — привязывает маршрут
/// «за адаптер»).
/// </summary>
public static class NetworkPath
{
    // IP_UNICAST_IF (v4 — сразу в network byte order, v6 — в host byte order).
    // В .NET нет точной константы для IPPROTO_IP/IPV6: уровень — просто числа.
    private const int IpprotoIp = 0;
    private const int IpprotoIpv6 = 41;
    private const int UnicastIf = 31;

    /// <summary>
    /// Упорядочен по типу адаптера: проводные, затем беспроводные, затем прочие;
    /// внутри одного типа IPv4 идёт раньше IPv6.
    /// </summary>
    public static List<NetPath> Physical(string excludeName = null)
    {
        // Each entry is one address of one adapter, so an adapter with both IPv4 and IPv6 appears
        // twice.
        var found = new List<(int Rank, NetPath Path)>();
        NetworkInterface[] interfaces;
        // If the adapter list cannot be read, the result is an empty list rather than an
        // exception.
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return new List<NetPath>(); }

        foreach (var ni in interfaces)
        {
            // Only adapters that are up are kept. Loopback and tunnel types are dropped by type
            // here, the rest by name below.
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

            // свой виртуальный адаптер исключаем по имени
            if (excludeName != null && excludeName.Length > 0
                && ni.Name.Equals(excludeName, System.StringComparison.OrdinalIgnoreCase)) continue;

            // Both description and name are checked, since either may carry the hint.
            if (IsVirtual(ni.Description) || IsVirtual(ni.Name)) continue;
            IPInterfaceProperties props;
            try { props = ni.GetIPProperties(); }
            catch { continue; }

            // без шлюза адаптер наружу не ведёт
            if (!props.GatewayAddresses.Any(g => g.Address != null && !IsUnspecified(g.Address))) continue;

            foreach (var a in props.UnicastAddresses)
            {
                var ip = a.Address;
                // Unspecified, loopback and link-local addresses (169.254.x.x, fe80::) are
                // skipped.
                if (IsUnspecified(ip)) continue;
                if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || IsIPv4LinkLocal(ip)) continue;

                int index;
                try
                {
                    // The index comes from the per-family properties. A failure skips only this
                    // address, not the adapter.
                    index = ip.AddressFamily == AddressFamily.InterNetwork
                        ? props.GetIPv4Properties()?.Index ?? -1
                        : props.GetIPv6Properties()?.Index ?? -1;
                }
                catch { continue; }

                // Pin needs a positive index, so 0 or -1 is never stored.
                if (index <= 0) continue;
                found.Add((Rank(ni.NetworkInterfaceType), new NetPath(ni.Name, ip.AddressFamily, index, ip)));
            }
        }

        // OrderBy is stable, so entries with equal rank and family keep the order the system
        // listed them in.
        return found
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Path.Family != AddressFamily.InterNetwork ? 1 : 0)
            .Select(x => x.Path).ToList();
    }

    /// <summary>
    /// All Ethernet variants share rank 0, so they are not ordered among themselves.
    /// </summary>
    private static int Rank(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => 0,
        NetworkInterfaceType.Wireless80211 => 1,
        _ => 2,
    };

    /// <summary>
    /// Привязывает сокет к <b>адаптеру по индексу</b> (<c>IP_UNICAST_IF</c>) и к его
    /// адресу. Одного лишь <c>Bind</c> к адресу адаптера мало: маршрут всё равно может
    /// уйти через основной шлюз.
    /// </summary>
    public static void Pin(Socket socket, NetPath path)
    {
        if (path.Family == AddressFamily.InterNetwork)
        {
            // For IPv4 the index goes in network byte order: index 5 becomes bytes 00 00 00 05.
            // IPv6 below takes it as is.
            socket.SetRawSocketOption(IpprotoIp, UnicastIf, System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(path.Index)));
        }
        else
        {
            socket.SetRawSocketOption(IpprotoIpv6, UnicastIf, System.BitConverter.GetBytes(path.Index));
        }
        // The option is set before Bind. Port 0 lets the system choose a free local port.
        socket.Bind(new IPEndPoint(path.Local, 0));
    }

    private static readonly string[] VirtualHints =
    {
        "wintun", "wireguard", "tap-window", "tap-win", "openvpn", "tunnel",
        "zerotier", "tailscale", "hamachi", "radmin", "pseudo-interface", "loopback",
    };

    /// <summary>
    /// This is a substring match that ignores case, so "VPN Tunnel Adapter" is caught by "tunnel".
    /// </summary>
    public static bool LooksVirtual(string text) =>
        VirtualHints.Any(h => text.Contains(h, System.StringComparison.OrdinalIgnoreCase));

    private static bool IsVirtual(string text) => LooksVirtual(text);

    private static bool IsUnspecified(IPAddress ip) =>
        ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);

    private static bool IsIPv4LinkLocal(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

}

/// <param name="Index">Индекс ИНТЕРФЕЙСА: <c>IP_UNICAST_IF</c> говорит «наружу через
/// него», а не «с этим адресом источника». Одного индекса тоже мало — нет принудительного источника. Его
/// берёт только сам Bind.</param>
public sealed record NetPath(string Name, AddressFamily Family, int Index, IPAddress Local)
{
    public override string ToString() => $"{Name} ({Local})";
}
