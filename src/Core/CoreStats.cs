using System.Diagnostics;
using System.Text.Json;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>Суммарный трафик, прошедший через ядро за всё время его работы.</summary>
/// <param name="UplinkBytes">Отправлено наружу.</param>
/// <param name="DownlinkBytes">Получено.</param>
/// <remarks>
/// Это счётчик самого Xray. Он учитывает только трафик, прошедший туннелированными сессиями
/// (прокси или TUN), а не все сетевые интерфейсы.
/// </remarks>
public sealed record TrafficSample(long UplinkBytes, long DownlinkBytes);

/// <summary>Запрос статистики у работающего ядра через Xray API.</summary>
/// <remarks>
/// <para>
/// Статистика читается не HTTP-запросом, а запуском `xray api statsquery` с адресом API ядра.
/// </para>
/// <para>
/// Считаются только outbound-направления, по которым прошёл пользовательский трафик:
/// direct, block, dns-out и api служебные и в сумму не входят.
/// </para>
/// </remarks>
public static class CoreStats
{
    /// <summary>Запросить текущие счётчики. <c>null</c> — API не собран или ядро не ответило.</summary>
    public static async Task<TrafficSample?> QueryAsync(int apiPort, CancellationToken ct = default)
    {
        // A zero or negative port means there is no API to ask, so no process is started and the
        // result is null.
        if (apiPort <= 0)
        {
            return null;
        }

        try
        {
            // `-pattern` отдаёт только счётчики outbound-направлений (`outbound>>>…>>>traffic>>>…`).
            using var p = Process.Start(XrayController.CoreProcess(["api", "statsquery", $"--server=127.0.0.1:{apiPort}", "-pattern", "outbound>>>"]));
            if (p == null)
            {
                return null;
            }
            // Standard output is read to the end before waiting for exit. A child that fills the
            // pipe would otherwise block while this side waits for it to finish.
            var stdout = await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            // The exit code is not checked. Whatever was printed is parsed, and unparseable output
            // gives null.
            return Parse(stdout);
        }
        catch
        {
            // Нет xray.exe или не ответил: диагностика — не повод ронять окно.
            return null;
        }
    }

    /// <summary>Разобрать вывод statsquery.</summary>
    private static TrafficSample? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // A reply without a "stat" array gives null, which is kept apart from a real sample of
            // zero traffic.
            if (!doc.RootElement.TryGetProperty("stat", out var stats) || stats.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            long up = 0, down = 0;
            foreach (var s in stats.EnumerateArray())
            {
                // A missing or null name becomes "", which fails the prefix test in IsTunnelled
                // and is skipped.
                var name = s.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (!IsTunnelled(name))
                {
                    continue;
                }

                // Значение может прийти и строкой, и числом; отсутствующее трактуется как ноль.
                var v = ReadLong(s);
                // Only the last segment decides the direction. For example,
                // "outbound>>>proxy>>>traffic>>>uplink" with value 1500 adds 1500 to up, and other
                // suffixes count nowhere.
                if (name.EndsWith(">>>uplink", StringComparison.Ordinal))
                {
                    up += v;
                }
                else if (name.EndsWith(">>>downlink", StringComparison.Ordinal))
                {
                    down += v;
                }
            }
            // When no counter passes the filter, the result is (0, 0), not null.
            return new TrafficSample(up, down);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Идёт ли статистика туннелированного пользовательского трафика, а не служебного обмена ядра.
    /// </summary>
    /// <remarks>
    /// Служебными считаются <c>direct</c>, <c>block</c>, <c>dns-out</c> и <c>api</c>;
    /// всё остальное — реальные сессии пользователя.
    /// </remarks>
    private static bool IsTunnelled(string statName)
    {
        const string p = "outbound>>>";
        if (!statName.StartsWith(p, StringComparison.Ordinal))
        {
            return false;
        }
        // For example, "outbound>>>dns-out>>>traffic>>>downlink" gives "dns-out", which is
        // excluded, while "outbound>>>proxy>>>…" gives "proxy", which is counted. The match is
        // exact and case-sensitive.
        var name = statName[p.Length..];
        var cut = name.IndexOf(">>>", StringComparison.Ordinal);
        var outbound = cut < 0 ? name : name[..cut];
        return outbound is not ("direct" or "block" or "dns-out" or "api");
    }

    /// <summary>Счётчик из JSON-объекта Xray, значение которого может быть и строкой, и числом.</summary>
    private static long ReadLong(JsonElement obj)
    {
        if (!obj.TryGetProperty("value", out var v))
        {
            return 0;
        }
        // A non-numeric string, a fractional number or a value outside long becomes 0, so one bad
        // entry does not spoil the whole sample.
        return v.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(v.GetString(), out var a) ? a : 0,
            JsonValueKind.Number => v.TryGetInt64(out var b) ? b : 0,
            _ => 0,
        };
    }

    /// <summary>Человекочитаемая скорость из байт в секунду.</summary>
    public static string FormatSpeed(double bytesPerSecond)
    {
        // Thresholds are binary and the decimal separator follows the current culture. For
        // example, 1536 gives "1.5 КБ/с" and 3145728 gives "3.00 МБ/с".
        if (bytesPerSecond < 1024) return $"{bytesPerSecond:0} Б/с";
        if (bytesPerSecond < 1024 * 1024) return $"{bytesPerSecond / 1024:0.0} КБ/с";
        return $"{bytesPerSecond / 1024 / 1024:0.00} МБ/с";
    }
}
