/*
 * Turns lines of Xray core output into connection records and Russian messages for the journal.
 * ParseConnection first tries the "accepted" pattern and then the routing "detour" pattern, and
 * returns null when neither matches. IsNoise flags service chatter by substring. Rewrite maps
 * routine startup lines, and Translate maps lines that look like problems to explanations from an
 * ordered first-match table. All shared state is static readonly tables and generated regexes, so
 * the methods can be called in any order.
 */
using System.Text.RegularExpressions;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>Одно соединение, прошедшее через ядро, — строка в журнале.</summary>
public sealed record ConnectionEvent(
    DateTime Time, string Network, string Host, int Port, string Outbound, string? Process = null)
{
    /// <summary>
    /// Only the time of day is kept, so events from different days show the same way.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");

    /// <summary>
    /// Only the three standard tags get labels; any other outbound tag, such as a named custom
    /// outbound, is shown unchanged.
    /// </summary>
    public string RouteText => Outbound switch
    {
        "proxy" => "через VPN",
        "direct" => "напрямую",
        "block" => "заблокировано",
        _ => Outbound,
    };

    /// <summary>
    /// Port 0 comes from a failed port parse, and then only the host is shown; for example, Host
    /// "example.com" with Port 443 gives "example.com:443".
    /// </summary>
    public string Target => Port > 0 ? $"{Host}:{Port}" : Host;
    /// <summary>
    /// Detour lines never supply a process, so they always show the dash.
    /// </summary>
    public string ProcessText => Process ?? "—";
}

/// <summary>
/// Разбирает строки ядра Xray.
/// </summary>
public static partial class CoreMessages
{
    // Строка лога об успешном соединении.
    [System.Text.RegularExpressions.GeneratedRegex(@"^from \w+:(?<sip>\S+):(?<sport>\d+) accepted (?<net>\w+):(?<host>.+):(?<port>\d+) \[(?<in>[^\]\s]+) -> (?<tag>[^\]]+)\]")]
    private static partial Regex AcceptedRegex();

    // Строка маршрутизации — даёт итоговый маршрут, даже если это «blocked».
    [System.Text.RegularExpressions.GeneratedRegex(@"taking detour \[(?<tag>[^\]]+)\] for \[(?<net>\w+):(?<host>.+):(?<port>\d+)\]")]
    private static partial Regex DetourRegex();

    /// <summary>Строка — о соединении с адресом назначения?</summary>
    public static ConnectionEvent? ParseConnection(string line, Func<int, bool, string?>? owner = null)
    {
        // Статистика собственного API ядра и его внутренней системы — не имя сайта.
        var accepted = AcceptedRegex().Match(line);
        if (accepted.Success)
        {
            var inbound = accepted.Groups["in"].Value;
            // Inbound names are compared case-sensitively, so only exactly "api" or the
            // "xray.system." prefix are dropped.
            if (inbound == "api" || inbound.StartsWith("xray.system.", StringComparison.Ordinal)) return null;
            var network = accepted.Groups["net"].Value;
            // Владелец определяется по порту того, кто подключился.
            var source = int.TryParse(accepted.Groups["sport"].Value, out var sp) ? sp : 0;
            // The owner callback gets the source port and whether the network name starts with
            // "udp"; with no callback the process stays null.
            return new ConnectionEvent(DateTime.Now, network, accepted.Groups["host"].Value,
                int.TryParse(accepted.Groups["port"].Value, out var p) ? p : 0,
                accepted.Groups["tag"].Value,
                owner?.Invoke(source, network.StartsWith("udp", StringComparison.Ordinal)));
        }

        // Detour lines carry no source port, so no process lookup is possible. Their tag is the
        // final route, which can be a blocking outbound.
        var m = DetourRegex().Match(line);
        if (!m.Success) return null;
        return new ConnectionEvent(DateTime.Now, m.Groups["net"].Value, m.Groups["host"].Value,
            int.TryParse(m.Groups["port"].Value, out var port) ? port : 0, m.Groups["tag"].Value);
    }

    /// <summary>Служебные строки ядра, которые не показываются в журнале.</summary>
    private static readonly string[] Noise =
        ["XtlsPadding", "XtlsFilterTls", "Xtls Unpadding", "XtlsRead", "XtlsWrite",
         "transport/internet: dialing to", "readv", "splice", "connection ends", "sniffed domain:"];

    /// <summary>
    /// A single case-sensitive substring hit from any entry is enough to mark the line as noise.
    /// </summary>
    public static bool IsNoise(string line) => Noise.Any(n => line.Contains(n, StringComparison.Ordinal));

    /// <summary>Что за сообщение и как его показывать. null — тихо передать дальше.</summary>
    public static (LogLevel Level, string Text)? Rewrite(string line)
    {
        // Notes are checked in array order and the first whose Match occurs anywhere in the line
        // decides the result.
        foreach (var note in Routine)
            if (line.Contains(note.Match, StringComparison.Ordinal))
            {
                // For the core start line, the version is pulled out when the line carries three
                // dotted numbers after "Xray "; otherwise the note's fixed text is used.
                if (note.Match == "core: Xray")
                {
                    var match = VersionRegex().Match(line);
                    return (note.Level, match.Success ? $"Ядро Xray {match.Groups[1].Value} запущено." : note.Russian!);
                }
                return (note.Level, note.Russian!);
            }

        // The banner line is recognised only when it both starts with "Xray " and contains
        // "Penetrates", and it is reported at Debug level.
        if (line.StartsWith("Xray ", StringComparison.Ordinal) && line.Contains("Penetrates"))
        {
            var match = VersionRegex().Match(line);
            return (LogLevel.Debug, match.Success ? $"Версия ядра: Xray {match.Groups[1].Value}." : null!);
        }

        // Null tells the caller that this method has no special wording for the line.
        return null;
    }

    /// <summary>
    /// Captures the first three dot-separated number groups that follow "Xray ".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"Xray (\d+\.\d+\.\d+)")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// Gives a Russian explanation only for lines judged to be problems, either by the core's level
    /// or by wording in the line itself.
    /// </summary>
    public static (LogLevel Level, string Text)? Translate(string line, LogLevel coreLevel)
    {
        // Уровень ядра не всегда верен, поэтому проблему узнаём и по словам в самой строке.
        var looksLikeProblem = coreLevel is LogLevel.Error or LogLevel.Warning
            || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || line.Contains("rejected", StringComparison.OrdinalIgnoreCase)
            || line.Contains("denied", StringComparison.OrdinalIgnoreCase)
            || line.Contains("invalid", StringComparison.OrdinalIgnoreCase)
            || line.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || line.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || line.Contains("already exists", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Failed to setup", StringComparison.Ordinal);
        // A line that neither has a problem level nor contains a keyword yields null even when a
        // rule would match it. For example, an Info line containing "infra/conf" gets no text.
        if (!looksLikeProblem) return null;

        // Comparison ignores case. Because the first matching rule wins, a line containing both
        // "failed to find an available destination" and "i/o timeout" gets the earlier,
        // Error-level message.
        foreach (var rule in Rules)
            if (line.Contains(rule.Match, StringComparison.OrdinalIgnoreCase))
                return (rule.Level, rule.Russian);

        // A problem line that matches no rule is left for the caller to show as is.
        return null;
    }

    // --- Обычные строки ядра, которые следовало перевести, а не передавать по-английски. ---
    private sealed record Note(string Match, LogLevel Level, string? Russian);

    /// <summary>
    /// Matching is case-sensitive and in declared order; a null Russian value marks a line that is
    /// only kept at Debug level without its own wording.
    /// </summary>
    private static readonly Note[] Routine =
    [
        new("core: Xray", LogLevel.Info, "Ядро запущено."),
        new("A unified platform for anti-censorship.", LogLevel.Debug, null),
        new("infra/conf/serial: Reading config", LogLevel.Debug, null),
        new("Using existing driver", LogLevel.Info, "Драйвер виртуального адаптера уже установлен."),
        new("Creating adapter", LogLevel.Info, "Создаю виртуальный сетевой адаптер."),
        new("proxy/tun: operation timed out", LogLevel.Debug, "Туннель: пауза в приёме пакетов."),
        new("Unables to find local process name", LogLevel.Debug,
            "Не удалось определить программу для соединения — оно уже закрылось."),
    ];

    /// <summary>
    /// Unlike Note, a Rule always has Russian text, because Translate returns it directly.
    /// </summary>
    private sealed record Rule(string Match, LogLevel Level, string Russian);

    // Порядок важен: срабатывает первое совпадение, сравнение без учёта регистра.
    private static readonly Rule[] Rules =
    [
        new("REALITY: processed invalid connection", LogLevel.Error,
            "Сервер отклонил REALITY-соединение. Обычно это неверный publicKey (pbk), shortId (sid) или SNI — возьмите ссылку из панели заново."),
        new("invalid request user", LogLevel.Error,
            "Сервер не признал пользователя: UUID из ссылки не совпадает с тем, что настроен на сервере."),
        new("failed to find an available destination", LogLevel.Error,
            "Не удалось установить соединение с сервером. Проверьте, что сервер работает и его адрес и порт доступны."),
        new("connectex: A connection attempt failed", LogLevel.Error,
            "Сервер не отвечает. Возможно, его IP заблокирован провайдером или сервер выключен."),
        new("connectex: No connection could be made", LogLevel.Error,
            "Соединение отклонено: на этом порту сервера ничего не слушает."),
        new("i/o timeout", LogLevel.Warning, "Истекло время ожидания ответа от сервера."),
        new("no such host", LogLevel.Error, "Не удалось определить IP-адрес домена — не работает DNS."),
        new("address resolution failed", LogLevel.Warning, "Не удалось определить IP-адрес домена."),
        new("An attempt was made to access a socket in a way forbidden", LogLevel.Error,
            "Windows запретила доступ к сети. Обычно это блокировка антивирусом или брандмауэром."),
        new("Only one usage of each socket address", LogLevel.Error,
            "Локальный порт уже занят другой программой."),
        new("Access is denied", LogLevel.Error,
            "Отказано в доступе. Для режима TUN нужны права администратора."),
        new("Failed to setup adapter", LogLevel.Error,
            "Не удалось создать виртуальный сетевой адаптер: имя занято другим устройством. Обычно это скрытый адаптер, оставшийся от другой программы."),
        new("Cannot create a file when that file already exists", LogLevel.Error,
            "Виртуальный сетевой адаптер с таким именем уже существует."),
        new("Timed out waiting for device query", LogLevel.Warning,
            "Windows не ответила на запрос об устройстве за отведённое время — адаптер занят или находится в сбойном состоянии."),
        new("failed to create TUN", LogLevel.Error,
            "Не удалось создать сетевой адаптер TUN. Запустите «Луч» от имени администратора и убедитесь, что файл wintun.dll лежит рядом с ядром."),
        new("infra/conf", LogLevel.Error, "Ошибка в конфигурации ядра."),
        new("failed to read config", LogLevel.Error, "Ядро не смогло прочитать файл конфигурации."),
    ];
}
