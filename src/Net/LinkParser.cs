using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LiteVpn.Models;
using LiteVpn.Core;

namespace LiteVpn.Net;

/// <summary>
/// Разбор ссылок подключения: vless:// vmess:// trojan:// ss:// socks://.
/// покрывает все форматы которые отдают подписки и клиенты:
/// плоский uri (vless/trojan) и base64-json-конверт (vmess), shadowsocks
/// в обоих видах (всё в base64 и sip002), параметры transport/tls/reality.
/// имя профиля живёт в #фрагменте, без него все серверы одного хоста
/// неотличимы. в /sub ссылку часто заворачивают в base64 целиком.
/// </summary>
public static partial class LinkParser
{
    // схемы, которые мы понимаем. хост/порт — обязательны, без них это не профиль
    private static readonly string[] Supported =
    {
        "vless://", "vmess://", "trojan://", "ss://", "socks://", "socks5://", "http://",
    };

    // Xray-core не говорит на этих протоколах.
    // сказать об этом честно лучше, чем сделать вид, что ссылка битая
    private static readonly Dictionary<string, string> Unsupported = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["hysteria://"] = "Hysteria",
        ["hysteria2://"] = "Hysteria2",
        ["hy2://"] = "Hysteria2",
        ["tuic://"] = "TUIC",
        ["ssr://"] = "ShadowsocksR",
        ["juicity://"] = "Juicity",
        ["naive+"] = "NaiveProxy",
        ["wireguard://"] = "WireGuard-ссылка",
    };

    /// <summary>Разбирает буфер обмена целиком: одну ссылку, кучу ссылок по строкам, или base64-подписку.</summary>
    public static ParseResult ParseMany(string blob)
    {
        // Items and errors are filled independently, so one broken link adds an error line and the
        // rest of the paste is still parsed. Null or empty input returns both lists empty.
        var items = new List<ProfileItem>();
        var errors = new List<string>();

        foreach (var token in ExtractTokens(blob))
        {
            var t = token.Trim();
            var lower = t.ToLowerInvariant();

            // сначала — то что не умеем. иначе написали бы что ссылка битая,
            // а она просто не поддерживается ядром
            var unsupported = Unsupported.FirstOrDefault(kv => lower.StartsWith(kv.Key, System.StringComparison.Ordinal));
            if (unsupported.Key != null)
            {
                errors.Add($"{unsupported.Value} не поддерживается: Xray-core не умеет этот протокол. Нужен другой сервер или другой клиент.");
                continue;
            }

            // Any exception from ParseOne, such as bad json or a slice out of range, becomes one
            // error line instead of aborting the whole paste.
            try
            {
                var parsed = ParseOne(t);
                if (parsed != null) items.Add(parsed);
            }
            catch (System.Exception ex)
            {
                // Only the first 45 characters of the link are shown, so a long link does not
                // flood the error list.
                errors.Add($"{Shorten(t)} — {ex.Message}");
            }
        }
        return new ParseResult(items, errors);
    }

    /// <summary>
    /// Достаёт из входа отдельные ссылки. Вход может быть любым:
    /// одна ссылка, ссылки по строкам, ссылки вперемешку с мусором, или
    /// целая подписка одним base64. порядок:
    /// 1) если ссылок в открытом виде нет — пробуем раскодировать весь вход
    /// 2) режем по схемам регуляркой
    /// </summary>
    private static List<string> ExtractTokens(string blob)
    {
        var text = (blob ?? "").Replace("\uFEFF", "").Trim(); // убираем BOM
        if (text.Length == 0) return new List<string>();

        // base64-подписка не содержит "vless://" в открытом виде, поэтому детект по самому тексту
        if (!Supported.Any(s => text.Contains(s, System.StringComparison.OrdinalIgnoreCase)))
        {
            // Any supported scheme in plain text, even one buried in junk, skips decoding. If
            // decoding fails, the text is kept as is and the regex below finds nothing, which
            // gives an empty result.
            if (TryDecodeBase64(text, out var decoded)) text = decoded;
        }

        var tokens = new List<string>();
        // \S+ stops at whitespace, so links separated by spaces or newlines come apart.
        // Unsupported schemes are matched too, so ParseMany can report them by name.
        foreach (Match m in LinkRegex().Matches(text))
        {
            var v = m.Value.Trim().TrimEnd('.', ',', ')', ']', '»', '"', '\'');
            if (v.Length > 0) tokens.Add(v);
        }
        return tokens;
    }

    [GeneratedRegex(@"(?i)\b(?:vless|vmess|trojan|ss|socks5?|hysteria2?|hy2|tuic|ssr|juicity|wireguard)://\S+")]
    private static partial Regex LinkRegex();

    public static ProfileItem? ParseOne(string link)
    {
        link = link.Trim();
        // Without "://" IndexOf gives -1, the slice is the first two characters, and the switch
        // falls through to "неизвестный протокол".
        var scheme = link[..(link.IndexOf("://", System.StringComparison.Ordinal) + 3)].ToLowerInvariant();
        ProfileItem item = scheme switch
        {
            "vless://" => ParseVless(link),
            "vmess://" => ParseVmess(link),
            "trojan://" => ParseTrojan(link),
            "ss://" => ParseShadowsocks(link),
            "socks://" or "socks5://" => ParseSocks(link),
            _ => throw new System.FormatException("неизвестный протокол"),
        };

        // RawLink keeps the trimmed original text, not a rebuilt link.
        item.RawLink = link;
        // A link without a #fragment still gets a readable name from its address.
        if (string.IsNullOrWhiteSpace(item.Remarks)) item.Remarks = item.DisplayAddress;

        // без нормального порта и адреса профиль мёртвый — ловим сразу, не дожидаясь ядра
        if (item.Port <= 0 || item.Port > 65535) throw new System.FormatException("неверный порт");
        if (string.IsNullOrWhiteSpace(item.Address)) throw new System.FormatException("не указан адрес сервера");
        return item;
    }

    // vless://uuid@host:port?params#remark
    private static ProfileItem ParseVless(string link)
    {
        // For vless the userinfo is the uuid, already percent-decoded by SplitUri.
        var (userInfo, host, port, query, remark) = SplitUri(link);
        if (string.IsNullOrWhiteSpace(userInfo)) throw new System.FormatException("не указан UUID");

        // encryption defaults to "none" and flow to empty. The transport fields are filled
        // afterwards by ApplyStream.
        var item = new ProfileItem
        {
            Protocol = ProfileProtocol.Vless,
            Id2 = userInfo,
            Address = host,
            Port = port,
            Remarks = remark,
            Security = Get(query, "encryption", "none"),
            Flow = Get(query, "flow", ""),
        };
        ApplyStream(item, query);
        return item;
    }

    // vmess://base64(json) — json-формат от V2rayN — или, у части клиентов, vless-стиль в открытом виде
    private static ProfileItem ParseVmess(string link)
    {
        var body = link[("vmess://".Length)..];
        // The link counts as the json form only if it decodes to text starting with '{'. Anything
        // else falls through to the uri form below.
        if (TryDecodeBase64(body.Trim(), out var json) && json.TrimStart().StartsWith('{'))
        {
            // Invalid json throws here, and ParseMany turns that into an error line.
            using var doc = JsonDocument.Parse(json);
            var o = doc.RootElement;
            var item = new ProfileItem
            {
                Protocol = ProfileProtocol.Vmess,
                Remarks = Str(o, "ps"),
                Address = Str(o, "add"),
                Port = Num(o, "port"),
                Id2 = Str(o, "id"),
                AlterId = Num(o, "aid"),
                Security = string.IsNullOrEmpty(Str(o, "scy")) ? "auto" : Str(o, "scy"),
                Network = Sanitize.NetworkFromLink(Str(o, "net")),
                HeaderType = Str(o, "type"),
                RequestHost = Str(o, "host"),
                Path = Str(o, "path"),
                ServiceName = Str(o, "path"), // в v2ray grpc-путь кладётся в path
                StreamSecurity = Str(o, "tls"),
                Sni = Str(o, "sni"),
                Alpn = Str(o, "alpn"),
                Fingerprint = Str(o, "fp"),
            };
            if (item.Network == "grpc") item.ServiceName = Str(o, "path");
            return item;
        }

        // старая vmess-ссылка в стиле vless, если декодирование не прошло
        var (uid, host, port, query, remark) = SplitUri(link);
        // Here encryption defaults to "auto", unlike vless, where it defaults to "none".
        var v = new ProfileItem
        {
            Protocol = ProfileProtocol.Vmess,
            Id2 = uid,
            Address = host,
            Port = port,
            Remarks = remark,
            Security = Get(query, "encryption", "auto"),
        };
        ApplyStream(v, query);
        return v;
    }

    // trojan://password@host:port?params#remark
    private static ProfileItem ParseTrojan(string link)
    {
        var (password, host, port, query, remark) = SplitUri(link);
        if (string.IsNullOrWhiteSpace(password)) throw new System.FormatException("не указан пароль");

        var item = new ProfileItem
        {
            Protocol = ProfileProtocol.Trojan,
            Id2 = password,
            Address = host,
            Port = port,
            Remarks = remark,
        };
        ApplyStream(item, query);
        // у trojan tls подразумевается, даже если security= не указан
        if (item.StreamSecurity == "") item.StreamSecurity = "tls";
        return item;
    }

    /// <summary>
    /// Два формата: старый, когда всё после ss:// — base64, и sip002.
    /// </summary>
    private static ProfileItem ParseShadowsocks(string link)
    {
        var body = link[("ss://".Length)..];

        // имя профиля — после "#"
        string remark = "";
        // The fragment is cut first and the query second, so a '?' or '@' inside the name is never
        // taken for a separator.
        var hash = body.IndexOf('#');
        if (hash >= 0)
        {
            remark = Decode(body[(hash + 1)..]);
            body = body[..hash];
        }
        // некоторые ссылки несут параметры после ? у sip002
        string query = "";
        var qmark = body.IndexOf('?');
        if (qmark >= 0)
        {
            query = body[(qmark + 1)..];
            body = body[..qmark];
        }

        string method, password, host;
        int port;

        // вариант 1: sip002 — "@" в открытом виде, userinfo до него
        var at = body.LastIndexOf('@');
        // LastIndexOf keeps any '@' inside the password in the userinfo. Only the last '@'
        // separates the host.
        if (at >= 0)
        {
            var userInfo = body[..at];
            // метод/пароль иногда приходят отдельным base64
            userInfo = TryDecodeBase64(userInfo, out var decodedUi) ? decodedUi : Decode(userInfo);
            var colon = userInfo.IndexOf(':');
            if (colon < 0) throw new System.FormatException("не удалось разобрать метод/пароль");
            // The method ends at the first colon, and any further colons stay in the password.
            method = userInfo[..colon];
            password = userInfo[(colon + 1)..];
            (host, port) = SplitHostPort(body[(at + 1)..]);
        }
        else
        {
            // вариант 2: ВСЁ после ss:// — base64 (никакого "@" в нём уже нет)
            if (!TryDecodeBase64(body, out var decoded)) throw new System.FormatException("не удалось декодировать ссылку");
            var at2 = decoded.LastIndexOf('@');
            if (at2 < 0) throw new System.FormatException("неверный формат ss-ссылки");
            var userInfo = decoded[..at2];
            var colon = userInfo.IndexOf(':');
            if (colon < 0) throw new System.FormatException("не удалось разобрать метод/пароль");
            method = userInfo[..colon];
            password = userInfo[(colon + 1)..];
            (host, port) = SplitHostPort(decoded[(at2 + 1)..]);
        }

        var item = new ProfileItem
        {
            Protocol = ProfileProtocol.Shadowsocks,
            Address = host,
            Port = port,
            Id2 = password,
            Security = method,
            Remarks = remark,
        };
        // Only links with a query get transport fields. Others keep the ProfileItem defaults.
        if (query.Length > 0) ApplyStream(item, System.Web.HttpUtility.ParseQueryString(query));
        return item;
    }

    // socks://[base64(user:pass) |user[:pass]@]host:port[#remark]
    private static ProfileItem ParseSocks(string link)
    {
        // The query is ignored for socks; only credentials, address and remark are taken.
        var (userInfo, host, port, _, remark) = SplitUri(link);
        string user = userInfo, pass = "";

        // "user:pass" is split at the first colon. A value without a colon is tried as base64
        // below. If that does not give "user:pass", the whole value stays the user name with an
        // empty password.
        if (userInfo.Contains(':'))
        {
            var colon = userInfo.IndexOf(':');
            user = userInfo[..colon];
            pass = userInfo[(colon + 1)..];
        }
        // пара user:pass иногда уезжает в base64 формат
        else if (userInfo.Length > 0 && TryDecodeBase64(userInfo, out var decoded) && decoded.Contains(':'))
        {
            var idx = decoded.IndexOf(':');
            user = decoded[..idx];
            pass = decoded[(idx + 1)..];
        }

        return new ProfileItem
        {
            Protocol = ProfileProtocol.Socks,
            Address = host,
            Port = port,
            Id2 = user,
            Password = pass,
            Remarks = remark,
        };
    }

    /// <summary>Общие параметры transport/tls вынесены отдельно — жили бы в каждом парсере копиями.</summary>
    private static void ApplyStream(ProfileItem p, System.Collections.Specialized.NameValueCollection q)
    {
        // Each pair of names is an alias: type wins over network, sni over peer, pqv over
        // mldsa65Verify, and allowInsecure over insecure. A blank value counts as missing.
        p.Network = Sanitize.NetworkFromLink(Get(q, "type", Get(q, "network", "")));
        p.StreamSecurity = Get(q, "security", "");
        p.Sni = Get(q, "sni", Get(q, "peer", ""));
        p.Fingerprint = Get(q, "fp", "");
        p.Alpn = Get(q, "alpn", "");
        p.PublicKey = Get(q, "pbk", "");
        p.ShortId = Get(q, "sid", "");
        p.SpiderX = Get(q, "spx", "");
        p.MldsaVerify = Get(q, "pqv", Get(q, "mldsa65Verify", ""));
        p.RequestHost = Get(q, "host", "");
        p.Path = Get(q, "path", "");
        p.ServiceName = Get(q, "serviceName", "");
        p.Mode = Get(q, "mode", "");
        p.HeaderType = Get(q, "headerType", "");
        var insecure = Get(q, "allowInsecure", Get(q, "insecure", ""));
        // Only the exact strings "1" and "true" turn it on; "True" or "yes" leave it false.
        p.AllowInsecure = insecure == "1" || insecure == "true";

        // reality выводится по наличию pbk, даже если security= не указан
        if (p.StreamSecurity.Length == 0 && p.PublicKey.Length > 0) p.StreamSecurity = "reality";
        // For kcp the seed is stored in RequestHost when no host was given.
        if (p.Network == "kcp" && p.RequestHost.Length == 0) p.RequestHost = Get(q, "seed", "");
        // A grpc link without serviceName takes it from path.
        if (p.Network == "grpc" && p.ServiceName.Length == 0) p.ServiceName = Get(q, "path", "");
    }

    /// <summary>
    /// Срезает user-info, хост и query вручную, а не через new Uri().
    /// </summary>
    private static (string userInfo, string host, int port, System.Collections.Specialized.NameValueCollection query, string remark) SplitUri(string link)
    {
        // The order is fragment, then query, then userinfo. Each cut removes text that could hold
        // the next separator, such as a '@' inside the query or a '?' inside the name.
        var body = link[(link.IndexOf("://", System.StringComparison.Ordinal) + 3)..];         // всё после схемы
        string remark = "";
        var hash = body.IndexOf('#');
        if (hash >= 0) { remark = Decode(body[(hash + 1)..]); body = body[..hash]; }   // фрагмент = имя профиля

        var query = new System.Collections.Specialized.NameValueCollection();
        var q = body.IndexOf('?');
        if (q >= 0) { query = System.Web.HttpUtility.ParseQueryString(body[(q + 1)..]); body = body[..q]; }

        var userInfo = "";
        // The last '@' is used, so a raw '@' in the secret stays in the userinfo.
        var at = body.LastIndexOf('@');
        if (at >= 0) { userInfo = Decode(body[..at]); body = body[(at + 1)..]; }        // userinfo (uuid/пароль)

        // A missing or unparsable port comes back as 0, which ParseOne rejects as an invalid port.
        var (host, port) = SplitHostPort(body);                                         // из хвоста: только хост:порт
            return (userInfo, host, port, query, remark);
    }

    private static (string host, int port) SplitHostPort(string hostPort)
    {
        hostPort = hostPort.Trim().TrimEnd('/'); // "host:port/" в старых шарингах — бывает
        // "[2001:db8::1]:8080" gives host "2001:db8::1" and port 8080. Brackets without a port
        // give port 0.
        if (hostPort.StartsWith('['))
        {
            // IPv6: [2001:db8::1]:8080
            var close = hostPort.IndexOf(']');
            if (close < 0) throw new System.FormatException("незакрытая скобка в IPv6-адресе");
            var h = hostPort[1..close];
            var rest = hostPort[(close + 1)..];
            var p = rest.StartsWith(':') && int.TryParse(rest[1..], out var pv) ? pv : 0;
            return (h, p);
        }

        // у IPv6 без скобок несколько двоеточий — тогда порта в ссылке считай что нет нормально
        var last = hostPort.LastIndexOf(':');
        // No colon at all means no port, so port is 0.
        if (last < 0) return (hostPort, 0);
        // The split is at the last colon: "example.com:443" gives "example.com" and 443.
        var host = hostPort[..last];
        var port = int.TryParse(hostPort[(last + 1)..], out var n) ? n : 0;
        return (host, port);
    }

    private static string Get(System.Collections.Specialized.NameValueCollection q, string key, string fallback = "")
    {
        var v = q[key];
        // Whitespace-only values count as absent, so "?sni=%20" falls back just like a missing
        // key.
        return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
    }

    private static string Str(JsonElement e, string name)
    {
        // Numbers and booleans are turned into text, so "tls": true without quotes still reads as
        // "true".
        if (!e.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    private static int Num(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        // The value may be a json number or a numeric string: 443 and "443" both give 443. A
        // missing key or a non-numeric string gives 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        return int.TryParse(v.GetString(), out var s) ? s : 0;
    }

    private static string Decode(string s)
    {
        // Text that cannot be unescaped is returned as it was instead of failing the link.
        try { return System.Uri.UnescapeDataString(s); } catch { return s; }
    }

    /// <summary>
    /// base64 в подписках бывает в трёх видах: обычный, url-safe (- и _) и без паддинга,
    /// а иногда перемешан с переносами строк. пробуем все комбинации молча
    /// </summary>
    public static bool TryDecodeBase64(string input, out string result)
    {
        result = "";
        // Line breaks and spaces are dropped first, because subscriptions can wrap the base64
        // across lines.
        var s = (input ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        if (s.Length == 0) return false;

        // url-safe → обычный алфавит
        s = s.Replace('-', '+').Replace('_', '/');
        // добиваем '=' до кратности 4
        var mod = s.Length % 4;
        // A 6-character body has remainder 2 and gets "==", and 7 characters get "=". A remainder
        // of 1 can never be valid base64.
        if (mod == 2) s += "==";
        else if (mod == 3) s += "=";
        else if (mod == 1) return false;

        try
        {
            var bytes = System.Convert.FromBase64String(s);
            // Bytes that are not valid UTF-8 become replacement characters rather than an
            // exception. Only control characters reject the result.
            result = Encoding.UTF8.GetString(bytes);
            // бинарщина в base64 = значит это не текст, — не наши данные
            return !result.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'));
        }
        catch { return false; }
    }

    /// <summary>
    /// Strings over 48 characters become 45 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string s) => s.Length > 48 ? s[..45] + "…" : s;
}
