using System.Text.RegularExpressions;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>Ссылка на звонок для режима «Списки». Хранится только в памяти.</summary>
public sealed partial class JoinerLink
{
    /// <summary>Нормализованная ссылка.</summary>
    public string Value { get; }
    public WhitelistPlatform Platform { get; }
    /// <summary>Ссылка принята с оговоркой; null — без оговорок.</summary>
    public string? Warning { get; }

    private JoinerLink(string value, WhitelistPlatform platform, string? warning)
    {
        Value = value;
        Platform = platform;
        Warning = warning;
    }

    /// <summary>
    /// Ищет ссылку в тексте (вокруг может быть что угодно); null — ссылки нет. Сервис узнаётся по
    /// адресу, незнакомый адрес принимается с оговоркой как <paramref name="lastPlatform"/>.
    /// </summary>
    public static JoinerLink? Parse(string raw, WhitelistPlatform lastPlatform)
    {
        var m = UrlRegex().Match(raw ?? "");
        if (!m.Success) m = BareRegex().Match(raw ?? "");
        if (!m.Success) return null;
        var text = m.Value.TrimEnd('.', ',', ';', ')', ']', '»', '"', '\'');
        if (!text.Contains("://")) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;

        var host = uri.Host;
        WhitelistPlatform? platform =
            IsHost(host, "vk.com") || IsHost(host, "vk.ru") ? WhitelistPlatform.Vk
            : IsHost(host, "dion.vc") ? WhitelistPlatform.Dion
            : IsHost(host, "wb.ru") || IsHost(host, "wildberries.ru") ? WhitelistPlatform.WbStream
            : null;
        return platform is { } p
            ? new JoinerLink(uri.AbsoluteUri, p, null)
            : new JoinerLink(uri.AbsoluteUri, lastPlatform,
                $"Сервис по адресу не узнан — пробуем как {DisplayName(lastPlatform)}.");
    }

    /// <summary>SOCKS-профиль на порт joiner'а: главный выход ядра и подпись в окне.</summary>
    public static ProfileItem AsProfile(JoinerLink link, int socksPort) => new()
    {
        Protocol = ProfileProtocol.Socks,
        Remarks = "Звонок · " + DisplayName(link.Platform),
        Address = "127.0.0.1",
        Port = socksPort,
        RawLink = link.Value,
    };

    public static string DisplayName(WhitelistPlatform platform) => platform switch
    {
        WhitelistPlatform.Vk => "VK Звонки",
        WhitelistPlatform.Dion => "Dion",
        _ => "WB Stream",
    };

    private static bool IsHost(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"(?i)\bhttps?://[^\s<>""']+")]
    private static partial Regex UrlRegex();

    /// <summary>Ссылка без http(s):// — только на адреса известных сервисов.</summary>
    [GeneratedRegex(@"(?i)\b(?:[a-z0-9-]+\.)*(?:vk\.com|vk\.ru|dion\.vc|wb\.ru|wildberries\.ru)/[^\s<>""']*")]
    private static partial Regex BareRegex();
}
