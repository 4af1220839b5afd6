using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LiteVpn.Core;

/// <summary>Выбор свободной /30 для виртуального TUN-адаптера: подсеть не должна пересекаться с сетями поднятых IPv4-интерфейсов.</summary>
public static class TunSubnet
{
    /// <summary>(шлюз, адрес сервера, CIDR); первый — запасной вариант по умолчанию.</summary>
    private static readonly (string Gateway, string Server, string Cidr)[] Candidates =
    [
        ("172.19.0.1", "172.19.0.2", "172.19.0.1/30"),
        ("172.25.0.1", "172.25.0.2", "172.25.0.1/30"),
        ("172.28.0.1", "172.28.0.2", "172.28.0.1/30"),
        ("10.244.0.1", "10.244.0.2", "10.244.0.1/30"),
        ("198.18.0.1", "198.18.0.2", "198.18.0.1/30"),
    ];

    /// <summary>Первый кандидат, не пересекающийся с адресами поднятых IPv4-интерфейсов.</summary>
    public static (string Gateway, string Server, string Cidr) Pick()
    {
        List<(IPAddress Ip, IPAddress? Mask)> active;
        try
        {
            active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (a.Address, (IPAddress?)a.IPv4Mask))
                .ToList();
        }
        catch
        {
            // Список активных сетей нужен только для отбраковки: без него — прежний запасной выбор.
            return Candidates[0];
        }
        return PickFrom(active);
    }

    /// <summary>Сведение активных сетей и кандидатов к /30 — без ОС, чтоб решение проверялось.</summary>
    public static (string Gateway, string Server, string Cidr) PickFrom(IEnumerable<(IPAddress Ip, IPAddress? Mask)> activeNetworks)
    {
        var reserved = new List<(uint Net, uint Mask)>();
        foreach (var (ip, mask) in activeNetworks)
        {
            // Non-IPv4 entries are ignored even when a caller passes them.
            if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
            var u = ToUint32(ip);
            var m = mask is { AddressFamily: AddressFamily.InterNetwork } ? ToUint32(mask) : 0u;
            if (m == 0u) m = 0xFFFFFF00u;   // адрес без маски: считаем /24
            reserved.Add((u, m));
        }
        foreach (var cand in Candidates)
        {
            var candUint = ToUint32(IPAddress.Parse(cand.Gateway));
            if (!reserved.Any(r =>
            {
                var m = r.Mask & 0xFFFFFFFCu;   // маска сети, но не уже /30
                return (r.Net & m) == (candUint & m);
            })) return cand;
        }
        // When every candidate is taken, the first is used anyway.
        return Candidates[0];
    }

    private static uint ToUint32(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        // Bytes come in network order, so the first octet lands in the top bits.
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
}
