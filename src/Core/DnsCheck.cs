using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LiteVpn.Core;

/// <summary>Проверка DNS на своём компьютере — до всякого туннеля.</summary>
/// <remarks>
/// Туннель эти подмены не обходит: они происходят до шифрования, и исправить их может только пользователь.
/// </remarks>
public static class DnsCheck
{
    /// <summary>Полная проверка: файл hosts, серверы адаптеров и живой резолв.</summary>
    public static async Task<List<DiagItem>> RunAsync()
    {
        // Results come in a fixed order: hosts, adapter servers, then the live probe. Only the
        // probe touches the network.
        var items = new List<DiagItem> { CheckHosts(), CheckConfiguredServers() };
        items.Add(await ProbeAsync());
        return items;
    }

    /// <summary>Путь к файлу hosts.</summary>
    public static string HostsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>
    /// The public overload takes a path, so the parsing can be exercised on any file.
    /// </summary>
    private static DiagItem CheckHosts() => CheckHosts(HostsPath);

    /// <summary>
    /// Записи hosts, которые сводят имена сайтов к петле или к <c>0.0.0.0</c>:
    /// такой сайт не откроется ни с VPN, ни без него.
    /// </summary>
    public static DiagItem CheckHosts(string path)
    {
        try
        {
            // A missing hosts file can redirect nothing, so it counts as fine.
            if (!File.Exists(path))
            {
                return new DiagItem(true, "Файл hosts", "отсутствует — подмен нет");
            }
            var hits = new List<string>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // The line is trimmed first, so an indented "#" line is also skipped.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // Хвост после решётки — комментарий.
                int hash = line.IndexOf('#');
                if (hash >= 0)
                {
                    line = line[..hash].Trim();
                }
                // Null separators split on any whitespace, tabs included.
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // A line needs an address and at least one name. Lines pointing at an ordinary
                // address are not redirections to nowhere and are ignored.
                if (parts.Length < 2 || !IsBlackhole(parts[0]))
                {
                    continue;
                }
                // One line may list several names, and each one is judged on its own.
                foreach (var host in parts[1..])
                {
                    if (!IsLocalName(host))
                    {
                        hits.Add(host);
                    }
                }
            }
            if (hits.Count == 0)
            {
                return new DiagItem(true, "Файл hosts", "чистый");
            }
            // At most six names are listed. With 9 hits, six are shown followed by "и ещё 3".
            return new DiagItem(false, "Файл hosts",
                $"перенаправляет сайты в никуда: {string.Join(", ", hits.Take(6))}" +
                (hits.Count > 6 ? $" и ещё {hits.Count - 6}" : "") +
                ". Эти сайты не откроются ни с VPN, ни без него — подмена происходит на этом компьютере. " +
                $"Правится в файле {path}");
        }
        catch (Exception ex)
        {
            // A read failure still reports Ok, and the exception text goes into the detail.
            return new DiagItem(true, "Файл hosts", "не удалось прочитать: " + ex.Message);
        }
    }

    /// <summary>
    /// Несёт ли адрес смысл «это мой компьютер» или «в никуда»: петля, <c>0.0.0.0</c>, <c>::</c>
    /// и любой адрес сети <c>0.x.x.x</c>.
    /// </summary>
    public static bool IsBlackholeAddress(IPAddress ip) =>
        IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) ||
        (ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 0);

    private static bool IsBlackhole(string ip) =>
        ip is "0.0.0.0" or "::" or "::1" || (IPAddress.TryParse(ip, out var a) && IsBlackholeAddress(a));

    /// <summary>
    /// Имена, которые законно указывают на этот компьютер и подменой не считаются.
    /// </summary>
    private static bool IsLocalName(string name) =>
        name.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("localhost.", StringComparison.OrdinalIgnoreCase) ||
        // Эту запись прописывает в hosts сам Docker Desktop.
        name.Equals("kubernetes.docker.internal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Нет ли собственного адреса адаптера среди его же DNS-серверов. Такой сервер не пускает
    /// запрос в туннель: он уходит напрямую провайдеру.
    /// Принимает уже полученные адреса, поэтому проверяется на любой их паре без сети.
    /// </summary>
    /// <param name="adapterName">Имя адаптера для записи.</param>
    /// <param name="unicastAddresses">Его адреса (loopback отфильтровывается).</param>
    /// <param name="dnsAddresses">Его заявленные DNS-серверы.</param>
    public static string? FindSelfIpDnsProblem(
        string adapterName,
        IEnumerable<IPAddress> unicastAddresses,
        IEnumerable<IPAddress> dnsAddresses)
    {
        var mine = unicastAddresses.Where(a => !IPAddress.IsLoopback(a)).ToHashSet();
        // With no non-loopback address there is nothing to compare against.
        if (mine.Count == 0)
        {
            return null;
        }
        // Only the first match is reported, even if several DNS entries equal an own address.
        var self = dnsAddresses.FirstOrDefault(mine.Contains);
        return self == null
            ? null
            : $"{self} — совпадает с собственным адресом адаптера «{adapterName}» " +
              "(запросы не попадают в туннель и утекают к провайдеру)";
    }

    /// <summary>Известные публичные резолверы, которые подменяют ответы по юрисдикции.</summary>
    private static readonly Dictionary<string, string> CensoringResolvers =
        new()
        {
            ["180.76.76.76"] = "Baidu DNS (Китай)",
            ["223.5.5.5"] = "AliDNS (Китай)",
            ["223.6.6.6"] = "AliDNS (Китай)",
            ["119.29.29.29"] = "DNSPod/Tencent (Китай)",
            ["114.114.114.114"] = "114DNS (Китай)",
            ["114.114.115.115"] = "114DNS (Китай)",
            ["1.2.4.8"] = "CNNIC (Китай)",
            ["210.2.4.8"] = "CNNIC (Китай)",
        };

    /// <summary>
    /// Only adapters that are up and not loopback are examined. Only their IPv4 servers are listed
    /// and matched against CensoringResolvers.
    /// </summary>
    private static DiagItem CheckConfiguredServers()
    {
        try
        {
            var seen = new List<string>();
            var censoring = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var props = nic.GetIPProperties();
                var servers = props.DnsAddresses
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).ToList();
                // An adapter without IPv4 DNS servers is skipped entirely, including the
                // own-address check.
                if (servers.Count == 0)
                {
                    continue;
                }
                seen.Add($"{nic.Name}: {string.Join(", ", servers)}");

                // Свой адрес в списке — отдельная проблема: ответы корректные, но запросы идут мимо туннеля.
                var selfIpProblem = FindSelfIpDnsProblem(
                    nic.Name,
                    props.UnicastAddresses.Select(u => u.Address),
                    props.DnsAddresses);
                // The own-address finding shares the censoring list, so it fails the item the same
                // way.
                if (selfIpProblem != null)
                {
                    censoring.Add(selfIpProblem);
                }

                foreach (var s in servers)
                {
                    if (CensoringResolvers.TryGetValue(s, out var resolver))
                    {
                        censoring.Add($"{s} — {resolver}, адаптер «{nic.Name}»");
                    }
                }
            }
            // Empty when no adapter that is up lists an IPv4 server.
            if (seen.Count == 0)
            {
                return new DiagItem(true, "DNS-серверы", "не заданы вручную");
            }
            if (censoring.Count == 0)
            {
                return new DiagItem(true, "DNS-серверы", string.Join("; ", seen));
            }
            // Distinct drops repeats, such as the same server listed twice on one adapter.
            return new DiagItem(false, "DNS-серверы",
                $"настроены серверы, подменяющие ответы для заблокированных сайтов: " +
                $"{string.Join("; ", censoring.Distinct())}. Замените их на 1.1.1.1 и 8.8.8.8 " +
                $"в свойствах адаптера, иначе часть сайтов не откроется даже через VPN. " +
                $"Сейчас: {string.Join("; ", seen)}");
        }
        catch (Exception ex)
        {
            // As with hosts, a read failure does not fail the item.
            return new DiagItem(true, "DNS-серверы", "не удалось прочитать: " + ex.Message);
        }
    }

    /// <summary>Обычный резолв через системный DNS. Подмена видна как петлевой или нулевой адрес.</summary>
    /// <remarks>
    /// Каждое имя ждётся не дольше <see cref="ProbeTimeout"/>, чтобы на подменённой сети окно не зависало.
    /// </remarks>
    private static async Task<DiagItem> ProbeAsync()
    {
        // Names are resolved one after another, so the worst case is 3 names × 3 s = 9 s.
        var forged = new List<string>();
        var checkedCount = 0;
        foreach (var host in Probes)
        {
            var addrs = await ResolveAsync(host);
            // A name that failed or timed out is not counted. "No network" is reported only when
            // none resolved.
            if (addrs == null)
            {
                continue;
            }
            checkedCount++;
            // Only the first loopback or zero address per name is reported.
            if (addrs.FirstOrDefault(IsBlackholeAddress) is { } bad)
            {
                forged.Add($"{host} → {bad}");
            }
        }
        if (checkedCount == 0)
        {
            return new DiagItem(true, "Проверка подмены DNS", "имена не разрешаются — нет сети?");
        }
        if (forged.Count == 0)
        {
            return new DiagItem(true, "Проверка подмены DNS", "ответы настоящие");
        }
        return new DiagItem(false, "Проверка подмены DNS",
            $"имена подменяются: {string.Join(", ", forged)}. " +
            "Это происходит НА ЭТОМ компьютере, до туннеля, поэтому VPN тут не поможет. " +
            "Проверьте DNS-серверы адаптеров и файл hosts.");
    }

    private static async Task<IPAddress[]?> ResolveAsync(string name)
    {
        try
        {
            var lookup = Dns.GetHostAddressesAsync(name);
            // If the delay wins, the lookup is not cancelled; its result is simply no longer used.
            if (await Task.WhenAny(lookup, Task.Delay(ProbeTimeout)) != lookup)
            {
                return null;
            }
            var a = await lookup;
            // An empty answer is treated like a failed lookup.
            return a.Length == 0 ? null : a;
        }
        catch
        {
            return null;
        }
    }

    private static readonly string[] Probes = { "www.google.com", "www.instagram.com", "x.com" };

    /// <summary>Сколько ждать ответа на одно имя.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
}
