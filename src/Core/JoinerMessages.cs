namespace LiteVpn.Core;

using LiteVpn.Models;

/// <summary>
/// Человеческие сообщения для лога подключения (joiner).
///
/// Спрашивающий видит короткие строки внутри карточки «Лог соединения».
/// Сухие отладочные строки dctunnel переписываются здесь — в одном месте, чтобы
/// UI не пестрел техническими деталями.
/// </summary>
public static class JoinerMessages
{
    /// <summary>
    /// Маркер готовности (dctunnel печатает «relay: SOCKS5 on 127.0.0.1:…»).
    /// </summary>
    public const string ReadyMarker = "relay: SOCKS5 on";

    /// <summary>Префикс captcha-маркера (STATUS:CAPTCHA:&lt;url&gt;).</summary>
    public const string CaptchaMarker = "STATUS:CAPTCHA:";

    /// <summary>Подстрока подтверждения решения.</summary>
    public const string CaptchaSolvedMarker = "captcha solved";

    /// <summary>
    /// Подстрока маркера «туннель пересобран» — Joiner печатает
    /// «[socks] tunnel swapped: …» каждый раз, когда обнаружен dead tunnel и
    /// создан новый.
    /// </summary>
    public const string SwappedMarker = "[socks] tunnel swapped";

    /// <summary>
    /// Маркеры, указывающие, что туннель упал и Joiner пытается пересобрать:
    /// во время переключения сокеты временно недоступны (NXDOMAIN, refused,
    /// timeout), это не реальный сбой сети у пользователя.
    /// </summary>
    private static readonly string[] TunnelDeadMarkers =
    [
        "[lk] read loop ended",
        "dctunnel: read error",
        "relay: closeAll mode=joiner",
        "[status] TUNNEL_LOST",
    ];

    /// <summary>
    /// Markers are matched case-insensitively after the timestamp is stripped, so a null line
    /// yields false.
    /// </summary>
    public static bool IsTunnelDeadHint(string raw)
    {
        var line = Strip(raw);
        foreach (var m in TunnelDeadMarkers)
            if (line.Contains(m, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// "[status] STATUS:CAPTCHA:http://127.0.0.1:PORT?sid=SID"
    /// → $"http://127.0.0.1:PORT?sid=SID" или null.
    /// </summary>
    public static string? CaptchaUrl(string line)
    {
        // Ordinal search, so the marker is case-sensitive here, unlike the rule matching in
        // Rewrite.
        var idx = line.IndexOf(CaptchaMarker, StringComparison.Ordinal);
        if (idx < 0) return null;
        var rest = line[(idx + CaptchaMarker.Length)..].Trim();
        // Rest is already trimmed, so a separator can't sit at index 0. Anything after the first
        // space or tab is dropped.
        var space = rest.IndexOfAny(new[] { ' ', '\t' });
        if (space > 0) rest = rest[..space];
        // Only loopback http URLs pass. Any other scheme or host gives null.
        if (!rest.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)) return null;
        return rest;
    }

    /// <summary>
    /// Contains is a case-insensitive substring. An empty Text means the stripped line itself is
    /// shown with Level.
    /// </summary>
    private sealed record Rule(string Contains, string Text, LogLevel Level);

    /// <summary>
    /// Первое совпавшее правило решает текст и уровень.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new("relay: SOCKS5 on", "Туннель через звонок поднят.", LogLevel.Info),
        new("vk-auth: captcha required", "VK просит подтвердить, что вы не робот.", LogLevel.Warning),
        new("captcha solved", "Проверка пройдена, продолжаем подключение.", LogLevel.Info),
        new("captcha timed out", "Время на проверку истекло — подключение прервано.", LogLevel.Error),
        new("tunnel lost", "Связь со звонком потеряна.", LogLevel.Error),
        new("--platform and --link are required", "Внутренняя ошибка: не передана ссылка.", LogLevel.Error),
        new("failed to start captcha proxy", "Не удалось открыть страницу проверки.", LogLevel.Error),
        new("room not found", "Комната не найдена — скорее всего ссылка уже истекла.", LogLevel.Error),

        // Полезные для диагностики техподдержки, но не пугающие обычного пользователя.
        new("guest-register", "Регистрируемся в звонке как гость…", LogLevel.Debug),

        // Чисто отладочный трафик — строка остаётся как есть, уровень Debug.
        new("[bypass]", "", LogLevel.Debug),
        new("[socks] listening on", "", LogLevel.Debug),
        new("[socks] tunnel swapped", "Соединение восстановлено после обрыва.", LogLevel.Info),
    ];

    /// <summary>
    /// Преобразует raw stdout-строку Joiner в (displayText, level).
    /// При пустом тексте правила возвращается сама строка без метки времени.
    /// </summary>
    public static (string Text, LogLevel Level)? Rewrite(string raw)
    {
        var line = Strip(raw);
        // Lines that are blank once stripped give null, so the caller can skip them.
        if (line.Length == 0) return null;

        // Order matters because the first hit wins. A line with both "[bypass]" and "[socks]
        // tunnel swapped" stays Debug.
        foreach (var r in Rules)
            if (line.Contains(r.Contains, StringComparison.OrdinalIgnoreCase))
                return r.Text.Length > 0 ? (r.Text, r.Level) : (line, r.Level);

        // Дефолт: показать как есть с понижённым уровнем — это сигнал техподдержке, но не красный cross-out.
        return (line, LogLevel.Debug);
    }

    /// <summary>"2024/06/23 20:54:39 [status] STATUS:CAPTCHA:…" → "[status] STATUS:CAPTCHA:…"</summary>
    public static string Strip(string raw)
    {
        // Null becomes empty, so callers never get null back.
        var s = (raw ?? "").Trim();
        // "YYYY/MM/DD HH:mm:ss" is 19 characters, so anything shorter can't carry the prefix plus
        // text.
        if (s.Length < 20) return s;
        // Жёсткий формат "YYYY/MM/DD HH:mm:ss "
        if (s[4] != '/' || s[7] != '/' || s[10] != ' ') return s;
        // Only the first year and month digits are checked.
        if (!char.IsAsciiDigit(s[0]) || !char.IsAsciiDigit(s[5])) return s;
        // The search starts after the date. For "2024/06/23 20:54:39 [status] X" the space is at
        // 19, giving "[status] X".
        var space = s.IndexOf(' ', 11);
        return space > 0 ? s[(space + 1)..].Trim() : s;
    }
}
