/*
 * Builds the Xray outbound JSON object for one server profile, and separately reports profiles
 * that the Xray core would refuse. Build creates an object tagged "proxy" and passes it to a
 * per-protocol builder, which fills "protocol" and "settings". For every protocol except
 * WireGuard, Build then adds the stream block from BuildStream and an optional mux block.
 * BuildStream adds a TLS or REALITY block and a transport block. A single caller-supplied warnings
 * list is shared across all builders, which append readable messages to it instead of failing.
 * RefusedByCore does not touch that list and can be called before Build to reject a profile
 * outright.
 */
using System.Text.Json.Nodes;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>
/// Converts a normalized profile into an Xray outbound, sharing a single TLS / reality /
/// transport block.
/// </summary>
public static class OutboundFactory
{
    /// <summary>
    /// Returns a message explaining why Xray 26.7+ will not accept this server,
    /// or null when the profile is usable.
    /// </summary>
    public static string? RefusedByCore(ProfileItem p)
    {
        // Only the value "none" matters below. The profile's stream security is normalized first,
        // so every spelling that Sanitize maps to "none" counts as having no outer layer.
        var security = Sanitize.StreamSecurity(p.StreamSecurity);
        switch (p.Protocol)
        {
            case ProfileProtocol.Vless:
                if (security == "none" && !IsVlessEncrypted(p) && !IsPrivateAddress(p.Address))
                    return $"Сервер «{p.Remarks}» — VLESS без TLS к публичному адресу. "
                         + "Ядро Xray с версии 26.7 такие серверы не принимает: нужен TLS, REALITY или VLESS Encryption на сервере.";
                break;
            case ProfileProtocol.Trojan:
                // Trojan has no inner encryption of its own, so only the outer security and the
                // address are checked.
                if (security == "none" && !IsPrivateAddress(p.Address))
                    return $"Сервер «{p.Remarks}» — Trojan без TLS к публичному адресу. "
                         + "Ядро Xray с версии 26.7 такие серверы не принимает: нужен TLS на сервере.";
                break;
            // Here the encryption method is kept in p.Security, and it is compared after trimming
            // and lowercasing, so " None " and "PLAIN" are both refused.
            case ProfileProtocol.Shadowsocks:
                // Xray 26.7 removed the unencrypted methods.
                if (p.Security.Trim().ToLowerInvariant() is "none" or "plain")
                    return $"Сервер «{p.Remarks}» — Shadowsocks без шифрования ({p.Security}). "
                         + "Ядро Xray с версии 26.7 этот метод удалило: нужен другой метод шифрования на сервере.";
                break;
        }
        // VMess, Socks, HTTP and WireGuard are never refused here, and neither are the cases that
        // fall through above.
        return null;
    }

    /// <summary>
    /// A null Security is treated as empty, and VLESS counts as encrypted when the field is
    /// non-blank and not "none" in any letter case.
    /// </summary>
    private static bool IsVlessEncrypted(ProfileItem p)
    {
        var e = (p.Security ?? "").Trim();
        return e.Length > 0 && !e.Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for loopback / LAN / link-local / ULA addresses and for internal host names.
    /// </summary>
    public static bool IsPrivateAddress(string? address)
    {
        // "[::1]" → "::1": surrounding brackets are stripped.
        var a = (address ?? "").Trim().Trim('[', ']');
        // A blank address is treated as public, so a VLESS or Trojan profile without security and
        // without an address is refused.
        if (a.Length == 0) return false;

        // IP literals are classified by their bytes, and anything else is judged by its host-name
        // suffix without any DNS lookup.
        if (System.Net.IPAddress.TryParse(a, out var ip))
        {
            if (System.Net.IPAddress.IsLoopback(ip)) return true; // 127/8, ::1
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                return b[0] == 10                                  // 10.0.0.0/8
                    || (b[0] == 172 && b[1] is >= 16 and <= 31)     // 172.16.0.0/12
                    || (b[0] == 192 && b[1] == 168)                 // 192.168.0.0/16
                    || (b[0] == 100 && b[1] is >= 64 and <= 127)    // 100.64.0.0/10 (CGNAT)
                    || (b[0] == 169 && b[1] == 254)                 // link-local
                    || (b[0] == 192 && b[1] == 0 && b[2] == 2)      // TEST-NET-1
                    || (b[0] == 198 && b[1] == 51 && b[2] == 100)   // TEST-NET-2
                    || (b[0] == 203 && b[1] == 0 && b[2] == 113);   // TEST-NET-3
            }
            // A non-loopback IPv6 address is private only if .NET flags it as link-local,
            // site-local or unique-local.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;
        }

        // Not an IP → a hostname. These never resolve to one on the public internet,
        // and resolving them here would stall on DNS for no benefit.
        var h = a.ToLowerInvariant();
        // For example, "router" has no dot and counts as private, "nas.lan" matches a suffix, and
        // "vpn.example.com" is public because ".com" is not listed.
        return h == "localhost" || h.EndsWith(".localhost") || h.EndsWith(".local")
            || h.EndsWith(".lan") || h.EndsWith(".internal") || h.EndsWith(".home")
            || h.EndsWith(".corp") || h.EndsWith(".test") || h.EndsWith(".example")
            || h.EndsWith(".invalid")
            || !h.Contains('.'); // single-label name → internal DNS
    }

    /// <summary>
    /// Fills a new outbound from p, takes the mux options from s, and appends any non-fatal
    /// problems to warnings. The list is shared with every helper below.
    /// </summary>
    public static JsonObject Build(ProfileItem p, AppSettings s, List<string> warnings)
    {
        var o = new JsonObject { ["tag"] = "proxy" };

        switch (p.Protocol)
        {
            case ProfileProtocol.Vless:
                BuildVless(o, p, warnings); break;
            case ProfileProtocol.Vmess:
                BuildVmess(o, p); break;
            case ProfileProtocol.Trojan:
                BuildTrojan(o, p); break;
            case ProfileProtocol.Shadowsocks:
                BuildShadowsocks(o, p); break;
            case ProfileProtocol.Socks:
                BuildSocksLike(o, p, "socks"); break;
            case ProfileProtocol.Http:
                BuildSocksLike(o, p, "http"); break;
            case ProfileProtocol.Wireguard:
                BuildWireguard(o, p); break;
            default:
                // An unknown protocol throws before any stream settings or warnings are added.
                throw new NotSupportedException($"Протокол {p.Protocol} не поддерживается.");
        }

        // WireGuard carries its own transport, so it gets neither streamSettings nor mux. Mux is
        // keyed on p.Flow being set, so a flow that BuildVless dropped with a warning still keeps
        // mux off.
        if (p.Protocol != ProfileProtocol.Wireguard)
        {
            var stream = BuildStream(p, warnings);
            if (stream.Count > 0) o["streamSettings"] = stream;

            // mux and xtls flow are mutually exclusive.
            if (s.EnableMux && string.IsNullOrEmpty(p.Flow))
                o["mux"] = new JsonObject { ["enabled"] = true, ["concurrency"] = s.MuxConcurrency };
        }

        return o;
    }

    /// <summary>
    /// Builds a single vnext entry with a single user. A blank Security becomes the VLESS
    /// encryption value "none".
    /// </summary>
    private static void BuildVless(JsonObject o, ProfileItem p, List<string> warnings)
    {
        var user = new JsonObject
        {
            ["id"] = p.Id2,
            ["encryption"] = string.IsNullOrWhiteSpace(p.Security) ? "none" : p.Security,
        };
        // The pattern binds the trimmed flow only when it is non-empty, so a whitespace-only flow
        // is ignored without a warning.
        if (p.Flow.Trim() is { Length: > 0 } flow)
        {
            // The flow is applied only on the raw transport with an outer TLS/REALITY
            // layer; anywhere else it is dropped with a warning.
            var net = Sanitize.Network(p.Network);
            var sec = Sanitize.StreamSecurity(p.StreamSecurity);
            // For example, a flow on ws with tls produces the warning "…не применим к ws/tls…" and
            // the user object has no "flow" key, while the same flow on raw with reality is kept.
            if (net != "raw" || sec == "none")
                warnings.Add($"flow «{flow}» не применим к {net}/{sec} — отключён.");
            else
                user["flow"] = flow;
        }

        o["protocol"] = "vless";
        o["settings"] = new JsonObject
        {
            ["vnext"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["users"] = new JsonArray { user },
                },
            },
        };
    }

    /// <summary>
    /// VMess uses the same vnext shape as VLESS, but its user "security" defaults to "auto" when
    /// blank.
    /// </summary>
    private static void BuildVmess(JsonObject o, ProfileItem p)
    {
        o["protocol"] = "vmess";
        o["settings"] = new JsonObject
        {
            ["vnext"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["users"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["id"] = p.Id2,
                            ["security"] = string.IsNullOrWhiteSpace(p.Security) ? "auto" : p.Security,
                        },
                    },
                },
            },
        };
    }

    private static void BuildTrojan(JsonObject o, ProfileItem p)
    {
        o["protocol"] = "trojan";
        o["settings"] = new JsonObject
        {
            ["servers"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["password"] = p.Id2, // trojan carries its credential in Id2
                },
            },
        };
    }

    /// <summary>
    /// The method is passed on exactly as stored, without trimming. RefusedByCore is the place
    /// where "none" and "plain" are rejected.
    /// </summary>
    private static void BuildShadowsocks(JsonObject o, ProfileItem p)
    {
        o["protocol"] = "shadowsocks";
        o["settings"] = new JsonObject
        {
            ["servers"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = p.Address,
                    ["port"] = p.Port,
                    ["method"] = p.Security,
                    ["password"] = p.Id2, // shadowsocks carries its password in Id2
                },
            },
        };
    }

    /// <summary>
    /// SOCKS and HTTP share one server shape. Credentials are added only when Id2 (the user name)
    /// is non-blank, and they pair Id2 with Password.
    /// </summary>
    private static void BuildSocksLike(JsonObject o, ProfileItem p, string protocol)
    {
        var server = new JsonObject { ["address"] = p.Address, ["port"] = p.Port };
        if (!string.IsNullOrWhiteSpace(p.Id2))
            server["users"] = new JsonArray { new JsonObject { ["user"] = p.Id2, ["pass"] = p.Password } };
        o["protocol"] = protocol;
        o["settings"] = new JsonObject { ["servers"] = new JsonArray { server } };
    }

    private static void BuildWireguard(JsonObject o, ProfileItem p)
    {
        var addresses = new JsonArray();
        foreach (var a in p.WgAddress.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            addresses.Add(a);

        // allowedIPs is fixed to every IPv4 and IPv6 destination, so all traffic is routed to this
        // one peer. An IPv6 address is bracketed, so its port can still be told apart.
        var peer = new JsonObject
        {
            ["publicKey"] = p.WgPublicKey,
            ["endpoint"] = p.Address.Contains(':') ? $"[{p.Address}]:{p.Port}" : $"{p.Address}:{p.Port}",
            ["allowedIPs"] = new JsonArray { "0.0.0.0/0", "::/0" },
        };
        // The key, addresses and MTU are copied straight from the profile with no checks, and
        // there is exactly one peer.
        var settings = new JsonObject
        {
            ["secretKey"] = p.WgSecretKey,
            ["address"] = addresses,
            ["peers"] = new JsonArray { peer },
            ["mtu"] = p.WgMtu,
        };

        // Only entries that parse as integers are kept, so "1, x, 3" yields [1, 3]. If none parse,
        // the "reserved" key is left out.
        if (!string.IsNullOrWhiteSpace(p.WgReserved))
        {
            var reserved = new JsonArray();
            foreach (var r in p.WgReserved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(r, out var n)) reserved.Add(n);
            if (reserved.Count > 0) settings["reserved"] = reserved;
        }

        o["protocol"] = "wireguard";
        o["settings"] = settings;
    }

    /// <summary>
    /// Security is decided first and the transport second. Each adds its own differently named key
    /// to the same object, alongside "network" and "security".
    /// </summary>
    private static JsonObject BuildStream(ProfileItem p, List<string> warnings)
    {
        var net = Sanitize.Network(p.Network);
        var sec = Sanitize.StreamSecurity(p.StreamSecurity);
        var stream = new JsonObject { ["network"] = net, ["security"] = sec };

        // Any other security value, including "none", adds no settings block.
        switch (sec)
        {
            case "tls":
                stream["tlsSettings"] = BuildTls(p, warnings);
                break;
            case "reality":
                stream["realitySettings"] = BuildReality(p, warnings);
                break;
        }

        switch (net)
        {
            case "raw":
                // The raw transport gets rawSettings only for HTTP header camouflage, and any
                // other header type leaves raw without settings.
                if (p.HeaderType.Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    var request = new JsonObject
                    {
                        ["version"] = "1.1",
                        ["method"] = "GET",
                        ["path"] = new JsonArray { string.IsNullOrWhiteSpace(p.Path) ? "/" : p.Path },
                    };
                    if (!string.IsNullOrWhiteSpace(p.RequestHost))
                    {
                        var hosts = new JsonArray();
                        // A comma list such as "a.com, b.com" becomes the Host header values
                        // ["a.com", "b.com"].
                        foreach (var h in Split(p.RequestHost)) hosts.Add(h);
                        request["headers"] = new JsonObject { ["Host"] = hosts };
                    }
                    stream["rawSettings"] = new JsonObject
                    {
                        ["header"] = new JsonObject { ["type"] = "http", ["request"] = request },
                    };
                }
                break;
            case "ws":
                // FirstNonBlank trims the path and falls back to "/" when it is blank.
                var ws = new JsonObject { ["path"] = FirstNonBlank(p.Path, "/") };
                // Host goes in the WS request header, never as a host/auth:port override.
                if (!string.IsNullOrWhiteSpace(p.RequestHost)) ws["host"] = p.RequestHost.Trim();
                stream["wsSettings"] = ws;
                break;
            // Same shape as ws: a trimmed path defaulting to "/" and an optional trimmed host.
            case "httpupgrade":
                var upgrade = new JsonObject { ["path"] = FirstNonBlank(p.Path, "/") };
                if (!string.IsNullOrWhiteSpace(p.RequestHost)) upgrade["host"] = p.RequestHost.Trim();
                stream["httpupgradeSettings"] = upgrade;
                break;
            // Like ws, plus an optional trimmed mode passed through without validation.
            case "xhttp":
                var xhttp = new JsonObject { ["path"] = FirstNonBlank(p.Path, "/") };
                if (!string.IsNullOrWhiteSpace(p.RequestHost)) xhttp["host"] = p.RequestHost.Trim();
                if (!string.IsNullOrWhiteSpace(p.Mode)) xhttp["mode"] = p.Mode.Trim();
                stream["xhttpSettings"] = xhttp;
                break;
            // A null service name is written as an empty string. multiMode is true only when Mode
            // equals "multi", ignoring case.
            case "grpc":
                stream["grpcSettings"] = new JsonObject
                {
                    ["serviceName"] = p.ServiceName ?? "",
                    ["multiMode"] = p.Mode.Equals("multi", StringComparison.OrdinalIgnoreCase),
                };
                break;
            // These values are fixed and take nothing from the profile.
            case "kcp":
                stream["kcpSettings"] = new JsonObject
                {
                    ["mtu"] = 1350, ["tti"] = 50, ["uplinkCapacity"] = 12, ["downlinkCapacity"] = 100,
                };
                // mKCP header obfuscation was removed in Xray 26.
                if (!string.IsNullOrWhiteSpace(p.HeaderType)
                    && !p.HeaderType.Equals("none", StringComparison.OrdinalIgnoreCase))
                    warnings.Add($"mKCP-обфускация «{p.HeaderType}» удалена в Xray 26 и проигнорирована.");
                // Networks not listed above get only the "network" and "security" keys.
                break;
        }

        return stream;
    }

    private static JsonObject BuildTls(ProfileItem p, List<string> warnings)
    {
        // serverName falls back from Sni to RequestHost to Address. For example, a blank Sni and a
        // RequestHost of " cdn.example " give "cdn.example".
        var tls = new JsonObject
        {
            ["serverName"] = FirstNonBlank(p.Sni, p.RequestHost, p.Address),
        };

        // The flag only produces a warning, and nothing is written to the TLS block for it.
        if (p.AllowInsecure)
            warnings.Add("Ссылка требует отключить проверку сертификата (allowInsecure) — в Xray 26 это удалено, параметр проигнорирован. "
                       + "Если сервер использует самоподписанный сертификат, подключение не пройдёт: попросите владельца сервера настроить нормальный сертификат или REALITY.");

        // utls is a user fingerprint preference, not a server property.
        if (!string.IsNullOrWhiteSpace(p.Fingerprint)) tls["fingerprint"] = p.Fingerprint.Trim();
        // If every comma piece is empty, the "alpn" key is left out.
        if (!string.IsNullOrWhiteSpace(p.Alpn))
        {
            var alpn = new JsonArray();
            foreach (var a in Split(p.Alpn)) alpn.Add(a);
            if (alpn.Count > 0) tls["alpn"] = alpn;
        }
        return tls;
    }

    private static JsonObject BuildReality(ProfileItem p, List<string> warnings)
    {
        // The fingerprint is normalized first, and this may add a warning. Unlike TLS, serverName
        // skips RequestHost and falls back only to Address.
        var fingerprint = RealityFingerprint(p.Fingerprint, warnings);
        var reality = new JsonObject
        {
            ["serverName"] = FirstNonBlank(p.Sni, p.Address),
            ["fingerprint"] = fingerprint,
            ["publicKey"] = p.PublicKey, // obtained from the server, not modifiable locally
            ["shortId"] = p.ShortId ?? "",
            ["spiderX"] = p.SpiderX ?? "",
            ["show"] = false,
        };
        // The verification value is written trimmed, and it always comes with an advisory warning.
        if (!string.IsNullOrWhiteSpace(p.MldsaVerify))
        {
            reality["mldsa65Verify"] = p.MldsaVerify.Trim();
            warnings.Add("Включена постквантовая проверка REALITY (mldsa65). "
                       + "Если подключение не проходит, попробуйте другой сайт-маску на сервере (с github.com не работает).");
        }
        // An empty key is still written to the block, and the problem is reported only as a
        // warning.
        if (string.IsNullOrWhiteSpace(p.PublicKey))
            warnings.Add("У REALITY-профиля пустой publicKey (pbk) — подключение не заработает.");
        return reality;
    }

    /// <summary>
    /// Xray 26.9+ refuses a REALITY fingerprint other than chrome/firefox/safari AT THE
    /// SERVER. Any other requested value is replaced with firefox and a warning is added;
    /// an empty value silently becomes firefox.
    /// </summary>
    public static string RealityFingerprint(string? requested, List<string> warnings)
    {
        // Trimming and lowercasing let " Chrome " match as "chrome". A null or blank value returns
        // firefox without a warning.
        var fp = (requested ?? "").Trim().ToLowerInvariant();
        if (fp.Length == 0) return "firefox";
        // The span cast uses the span Contains method with default string equality, which is
        // ordinal. That is correct here because fp is already lowercased.
        if (((ReadOnlySpan<string>)RealityFingerprints).Contains(fp)) return fp;
        // For example, "randomized" adds this warning and the method returns "firefox".
        warnings.Add($"Сервер REALITY на Xray 26.9+ не принимает отпечаток «{fp}» — используется firefox.");
        return "firefox";
    }

    /// <summary>
    /// The entries are lowercase because the requested value is lowercased before the lookup.
    /// </summary>
    private static readonly string[] RealityFingerprints = ["chrome", "firefox", "safari"];

    /// <summary>
    /// Splits on commas, trims each piece and drops empty ones, so "h2, ,http/1.1" gives "h2" and
    /// "http/1.1".
    /// </summary>
    private static IEnumerable<string> Split(string v) =>
        v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Returns the first candidate that is non-null and not whitespace, trimmed, or "" if there is
    /// none. For example, FirstNonBlank(" ", null, " a ") returns "a".
    /// </summary>
    private static string FirstNonBlank(params string[] candidates)
    {
        // Argument order sets the priority, and the first usable candidate wins even if later ones
        // are longer or more specific.
        foreach (var c in candidates)
            if (!string.IsNullOrWhiteSpace(c)) return c.Trim();
        return "";
    }
}
