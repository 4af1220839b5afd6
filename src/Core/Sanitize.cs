using System.Net;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>Приведение пользовательского ввода к формату движка.</summary>
public static class Sanitize
{
    /// <summary>Записи DNS-списка, которые ядро понимает без приведения.</summary>
    private static readonly string[] DomainPrefixes = ["geosite:", "domain:", "full:", "regexp:", "keyword:", "ext:"];

    /// <summary>«youtube.com» → «domain:youtube.com», «*.google.com» → «domain:google.com», «https://t.me/x» → «domain:t.me». Значение приводится к строчным (ядро сравнивает буква-в-букву), кроме регулярного выражения; уже приведённое с префиксом оставляется.</summary>
    public static string Domain(string? raw)
    {
        // Lowercasing first lets every prefix check below be ordinal.
        var trimmed = (raw ?? "").Trim();
        var v = trimmed.ToLowerInvariant();
        if (v.Length == 0) return "";
        // Задвоенный префикс («domain:domain:youtube.com») снимается до одного.
        bool stripped;
        // Only a prefix repeated back to back is removed, until none is left:
        // "domain:domain:domain:x" becomes "domain:x", while "full:domain:x" is left whole.
        do
        {
            stripped = false;
            foreach (var p in DomainPrefixes)
                if (v.StartsWith(p, StringComparison.Ordinal) && v.AsSpan(p.Length).StartsWith(p, StringComparison.Ordinal))
                {
                    v = v[p.Length..];
                    stripped = true;
                }
        } while (stripped);
        // A regular expression keeps its letter case ("\D" is not "\d"); lowercasing kept the length,
        // so its body is the same tail of the trimmed input.
        if (v.StartsWith("regexp:", StringComparison.Ordinal)) return "regexp:" + trimmed[^(v.Length - 7)..];
        // An entry with a known prefix is returned without the URL and wildcard cleanup below, so
        // "domain:*.x" keeps its asterisk.
        if (DomainPrefixes.Any(p => v.StartsWith(p, StringComparison.Ordinal))) return v;
        // Only http and https values are cut to their host. If parsing fails, the text goes on
        // unchanged.
        if (v.StartsWith("http://", StringComparison.Ordinal) || v.StartsWith("https://", StringComparison.Ordinal))
            if (Uri.TryCreate(v, UriKind.Absolute, out var uri)) v = uri.Host;
        // Without a scheme the path stays: "t.me/x" becomes "domain:t.me/x". A bare "*" or "."
        // ends up empty and yields "".
        v = v.TrimStart('*', '.').TrimEnd('/');
        return v.Length == 0 ? "" : "domain:" + v;
    }

    private static readonly string[] IpPrefixes = ["geoip:", "ext:"];

    /// <summary>«1.2.3.4» и «1.2.3.4/32» оставляются как есть; уже приведённое («geoip:private», «geoip:cn») тоже; «youtube.com» отбрасывается. Задвоенные префиксы и регистр обрабатываются теми же правилами, что у доменов.</summary>
    public static string Ip(string? raw)
    {
        var v = (raw ?? "").Trim().ToLowerInvariant();
        if (v.Length == 0) return "";
        bool stripped;
        do
        {
            stripped = false;
            foreach (var p in IpPrefixes)
                if (v.StartsWith(p, StringComparison.Ordinal) && v.AsSpan(p.Length).StartsWith(p, StringComparison.Ordinal))
                {
                    v = v[p.Length..];
                    stripped = true;
                }
        } while (stripped);
        if (IpPrefixes.Any(p => v.StartsWith(p, StringComparison.Ordinal))) return v;
        // Only the part before the first '/' must parse as an address; the prefix length after it
        // is kept unchecked. IPv6 addresses pass too.
        var cidr = v;
        var i = v.IndexOf('/');
        if (i >= 0) cidr = v[..i];
        return IPAddress.TryParse(cidr, out _) ? v : "";
    }

    /// <summary>Приведение транспорта к raw/ws/grpc/httpupgrade/xhttp/kcp; прочее значение становится raw.</summary>
    public static string Network(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "tcp" or "raw" or "" => "raw",
        "ws" or "websocket" => "ws",
        "gun" or "grpc" => "grpc",
        "httpupgrade" => "httpupgrade",
        "splithttp" or "xhttp" => "xhttp",
        "kcp" or "mkcp" => "kcp",
        _ => "raw"
    };

    /// <summary>Транспорт из параметра ссылки, приведённый так же, как в Network.</summary>
    public static string NetworkFromLink(string? raw) => Network(raw);

    /// <summary>Приведение к none/tls/reality; прочее значение становится none.</summary>
    public static string StreamSecurity(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "reality" => "reality",
        "tls" or "xtls" => "tls",
        _ => "none"
    };

    /// <summary>Теги серверов оставляются как есть, direct и block приводятся к строчным, всё прочее становится «proxy».</summary>
    public static string OutboundTag(string? raw)
    {
        // Server tags are matched before lowercasing and keep their case. Null or blank becomes
        // "proxy".
        var v = (raw ?? "").Trim();
        if (OutboundTags.IsServer(v)) return v;
        v = v.ToLowerInvariant();
        return v is "direct" or "block" ? v : "proxy";
    }

    /// <summary>«AsIs» и «IPOnDemand» оставляются, всё прочее становится «IPIfNonMatch».</summary>
    public static string DomainStrategy(string? raw) => (raw ?? "").Trim() switch
    {
        "AsIs" => "AsIs",
        "IPOnDemand" => "IPOnDemand",
        _ => "IPIfNonMatch"
    };
}
