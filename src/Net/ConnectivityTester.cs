using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LiteVpn.Models;

namespace LiteVpn.Net;

// Пробник доступности VPN-серверов: замер RTT по TCP-рукопожатию.
// Замер идёт через физические адаптеры (NetworkPath.Physical).
public static class ConnectivityTester
{
    // Коды: -1 — не измерялось, -2 — неизмеримо, >= 0 — RTT [мс].
    public const int Timeout = -2;
    public const int Untested = -1;

    // Единый замер: Timeout — сервер недостижим или адрес / порт некорректны.
    public static async Task<int> MeasureAsync(
        ProfileItem p,
        string? tunName = null,
        int     timeoutMs = 3_000,
        CancellationToken ct = default)
        => (await ProbeAsync(p, tunName, timeoutMs, ct).ConfigureAwait(false)).Ms;

    // Рукопожатие по каждому физическому пути с адресом того же семейства;
    // берётся самый быстрый путь. Возвращает RTT и имя адаптера.
    public static async Task<Probe> ProbeAsync(
        ProfileItem p,
        string? tunName = null,
        int     timeoutMs = 3_000,
        CancellationToken ct = default)
    {
        var unmeasurable = new Probe(Timeout, null);
        if (string.IsNullOrWhiteSpace(p.Address) || p.Port is <= 0 or > 65535) return unmeasurable;
        var addresses = await ResolveAsync(p.Address, timeoutMs, ct).ConfigureAwait(false);
        if (addresses.Count is 0) return unmeasurable;

        var paths = NetworkPath.Physical(tunName);
        if (paths.Count is 0)
            // Физических путей нет — подключение без привязки к адаптеру.
            return new(await ConnectAsync(addresses[0], p.Port, null, timeoutMs, ct).ConfigureAwait(false), null);
        // Пути без адреса своего семейства пропускаются.
        var adapterPaths = paths
            .Select(path => (path, ip: addresses.FirstOrDefault(a => a.AddressFamily == path.Family)))
            .Where(x => x.ip is not null)
            .Select(async x =>
            {
                var path = x.path;
                var ms   = await ConnectAsync(x.ip!, p.Port, path, timeoutMs, ct).ConfigureAwait(false);
                return (path, ms);
            });
        // Paths are probed concurrently, so waiting takes about one timeoutMs, not one per
        // adapter.
        var measured = await Task.WhenAll(adapterPaths).ConfigureAwait(false);
        // Failed paths (-2) are dropped before picking the lowest RTT.
        var best     = measured.Where(r => r.ms >= 0).OrderBy(r => r.ms).FirstOrDefault();
        // The default tuple has a null path, so a null path means no adapter completed a
        // handshake.
        return best.path is null ? unmeasurable : new(best.ms, best.path.Name);
    }

    private static async Task<List<IPAddress>> ResolveAsync(string host, int timeoutMs, CancellationToken ct)
    {
        // An IP literal skips DNS and gives one family, so paths of the other family are skipped.
        if (IPAddress.TryParse(host, out var ip)) return [ip];
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // DNS and each connect get their own timeoutMs, so a probe can take about twice
            // timeoutMs.
            cts.CancelAfter(timeoutMs);
            return (await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false)).ToList();
        }
        catch { return []; }
    }

    // Рукопожатие по пути: сокет привязывается к адаптеру (NetworkPath.Pin).
    private static async Task<int> ConnectAsync(IPAddress ip, int port, NetPath? path, int timeoutMs, CancellationToken ct)
    {
        // Any failure, including caller cancellation, returns Timeout instead of throwing.
        try
        {
            using var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (path is not null) NetworkPath.Pin(socket, path);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            var sw = Stopwatch.StartNew();
            await socket.ConnectAsync(new IPEndPoint(ip, port), cts.Token).ConfigureAwait(false);
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return Timeout; }
    }

    // Массовое измерение для UI: не более 8 параллельных замеров.
    public static async Task MeasureAllAsync(
        IEnumerable<ProfileItem> profiles,
        Action<ProfileItem> onMeasured,
        string? tunName = null,
        CancellationToken ct = default)
    {
        using var limit = new SemaphoreSlim(8);
        await Task.WhenAll(profiles.Select(async p =>
        {
            // Wait stays outside try, so cancellation while waiting throws without releasing a
            // slot that was never taken.
            await limit.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Cancellation inside MeasureAsync is caught and reported as Timeout, so the
                // profile still gets -2 and onMeasured still runs.
                p.DelayMs = await MeasureAsync(p, tunName, ct: ct).ConfigureAwait(false);
                onMeasured(p);
            }
            finally { limit.Release(); }
        })).ConfigureAwait(false);
    }

    // Результат замера: RTT (Timeout — неизмеримо) и имя адаптера; Ok — RTT >= 0.
    public sealed record Probe(int Ms, string? Adapter)
    {
        public bool Ok => Ms >= 0;
    }
}
