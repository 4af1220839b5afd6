using LiteVpn.Services;

namespace LiteVpn.Core;

/// <summary>Найденная программа обхода блокировок.</summary>
/// <param name="Tool">Название для человека.</param>
/// <param name="ServiceName">Служба Windows, которую можно остановить; null — только закрыть вручную.</param>
public sealed record InterferenceFinding(string Tool, string? ServiceName);

/// <summary>
/// Программы обхода блокировок (zapret, GoodbyeDPI и подобные): они перехватывают пакеты
/// и ломают соединения VPN.
/// </summary>
public static class Interference
{
    /// <summary>Известная программа: её службы и exe.</summary>
    internal sealed record Tool(string Name, string[] Services, string[] Exes);

    internal static readonly Tool[] Known =
    [
        new("zapret", ["zapret", "winws1", "winws2"], ["winws.exe"]),
        new("GoodbyeDPI", ["GoodbyeDPI"], ["goodbyedpi.exe"]),
        new("ByeDPI", ["ByeDPI"], ["ciadpi.exe"]),
    ];

    /// <summary>Можно ли остановить находку отсюда — только если это служба.</summary>
    public static bool CanStop(InterferenceFinding finding) => finding.ServiceName is not null;

    /// <summary>Текст карточки «Что мешает».</summary>
    public static string CardText(IReadOnlyList<InterferenceFinding> findings) =>
        $"Рядом работает программа обхода блокировок ({Names(findings)}). " +
        "Она перехватывает соединения и может мешать VPN.";

    /// <summary>Пункт диагностики.</summary>
    public static DiagItem Describe(IReadOnlyList<InterferenceFinding> findings) =>
        findings.Count == 0
            ? new DiagItem(true, "Программы обхода блокировок", "не найдены")
            : new DiagItem(false, "Программы обхода блокировок",
                $"работает {Names(findings)} — перехватывает соединения и может мешать VPN. " +
                (findings.Any(CanStop) ? "Остановите её на время подключения." : "Закройте её на время подключения."));

    static string Names(IReadOnlyList<InterferenceFinding> findings) =>
        string.Join(", ", findings.Select(f => f.Tool).Distinct());
}

/// <summary>Поиск работающих программ обхода: службы и процессы, с кэшем.</summary>
public static class InterferenceScan
{
    static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);
    static readonly object Gate = new();
    static List<InterferenceFinding>? _cached;
    static DateTime _at;

    /// <summary>Что работает сейчас; <paramref name="force"/> — не брать из кэша.</summary>
    public static List<InterferenceFinding> Now(bool force)
    {
        lock (Gate)
        {
            if (!force && _cached is not null && DateTime.UtcNow - _at < Ttl) return _cached;
            _cached = Scan();
            _at = DateTime.UtcNow;
            return _cached;
        }
    }

    /// <summary>Следующий вызов <see cref="Now"/> просканирует заново.</summary>
    public static void Invalidate()
    {
        lock (Gate) _cached = null;
    }

    static List<InterferenceFinding> Scan()
    {
        var found = new List<InterferenceFinding>();
        List<RunningApp> running;
        try { running = ProcessScanner.Scan(); }
        catch { running = []; }
        foreach (var tool in Interference.Known)
        {
            // A running service comes first: it is the one finding that can be stopped from here.
            var service = tool.Services.FirstOrDefault(s => ServiceControl.Query(s).Running);
            if (service is not null)
                found.Add(new InterferenceFinding(tool.Name, service));
            else if (running.Any(a => tool.Exes.Contains(a.FileName, StringComparer.OrdinalIgnoreCase)))
                found.Add(new InterferenceFinding(tool.Name, null));
        }
        return found;
    }
}

/// <summary>Подозрение на помеху, узнанное по строкам ядра.</summary>
public sealed class InterferenceHint
{
    /// <summary>Подозрения нет.</summary>
    public static readonly InterferenceHint? None = null;

    /// <summary>Что именно заметили — для журнала.</summary>
    public required string Reason { get; init; }
    /// <summary>Текст карточки.</summary>
    public required string Detail { get; init; }
}

/// <summary>
/// Узнаёт помеху программы обхода по сообщениям ядра: серия отклонённых сервером
/// REALITY-рукопожатий (правило <see cref="CoreMessages"/>) за короткое время.
/// Сообщает один раз, до <see cref="Reset"/>.
/// </summary>
public sealed class InterferenceWatch
{
    const string RealityRejected = "REALITY: processed invalid connection";
    const int Threshold = 3;
    static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    readonly Queue<DateTime> _hits = new();
    bool _reported;

    public InterferenceHint? Feed(string coreMessage, DateTime now)
    {
        if (_reported || !coreMessage.Contains(RealityRejected, StringComparison.OrdinalIgnoreCase)) return null;
        _hits.Enqueue(now);
        while (_hits.Count > 0 && now - _hits.Peek() > Window) _hits.Dequeue();
        if (_hits.Count < Threshold) return null;
        _reported = true;
        return new InterferenceHint
        {
            Reason = $"сервер отклонил {_hits.Count} REALITY-соединения за минуту",
            Detail = "Сервер раз за разом отклоняет соединение, хотя ссылка не менялась. Так бывает, когда " +
                     "программа обхода блокировок (zapret, GoodbyeDPI) меняет исходящие пакеты. Закройте её или " +
                     "добавьте адрес сервера в её исключения.",
        };
    }

    public void Reset()
    {
        _hits.Clear();
        _reported = false;
    }
}
