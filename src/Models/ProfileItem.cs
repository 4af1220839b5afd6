/*
 * Models one saved server: a flat class that holds the link fields of every protocol, together
 * with the subscription it came from and its last delay measurement. The JsonIgnore properties
 * build display text from the stored fields, so they are worked out again on each read and are
 * never written to the JSON.
 */
using System.Text.Json.Serialization;
using LiteVpn.Services;

namespace LiteVpn.Models;

/// <summary>Протокол сохранённого сервера.</summary>
public enum ProfileProtocol
{
    Vless,
    Vmess,
    Trojan,
    Shadowsocks,
    Socks,
    Http,
    Wireguard,
}

/// <summary>Один сохранённый сервер: поля ссылки, подписка-источник и замер задержки.</summary>
public sealed class ProfileItem
{
    /// <summary>
    /// Each new server gets a fresh 32-hex-digit Id, and OutboundTags.ForServer builds rule tags
    /// from this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ProfileProtocol Protocol { get; set; }
    public string Remarks { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Id2 { get; set; } = "";
    public int AlterId { get; set; }
    public string Security { get; set; } = "";
    public string Flow { get; set; } = "";
    public string Network { get; set; } = "";
    public string HeaderType { get; set; } = "";
    public string RequestHost { get; set; } = "";
    public string Path { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string Mode { get; set; } = "";
    public string StreamSecurity { get; set; } = "";
    public string Sni { get; set; } = "";
    public string Alpn { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string SpiderX { get; set; } = "";
    public string MldsaVerify { get; set; } = "";
    public bool AllowInsecure { get; set; }
    public string Password { get; set; } = "";
    public string WgAddress { get; set; } = "";
    public string WgPublicKey { get; set; } = "";
    public string WgSecretKey { get; set; } = "";
    public string WgReserved { get; set; } = "";
    public int WgMtu { get; set; }
    public string RawLink { get; set; } = "";
    /// <summary>Подписка, из которой пришёл сервер; null — добавлен вручную.</summary>
    public string? SubId { get; set; }
    public bool Favorite { get; set; }
    /// <summary>Страна, выбранная вручную; пусто — определяется по имени.</summary>
    public string? Country { get; set; }

    /// <summary>-1 — не измерялась, -2 — нет ответа, иначе миллисекунды.</summary>
    public int DelayMs { get; set; } = -1;

    /// <summary>
    /// A non-blank Country wins. Otherwise ServerCountry.Detect(Remarks) is asked, and a null
    /// answer becomes an empty string, so a Country of " " still falls through to detection.
    /// </summary>
    [JsonIgnore]
    public string CountryCode =>
        !string.IsNullOrWhiteSpace(Country) ? Country! : ServerCountry.Detect(Remarks) ?? "";

    [JsonIgnore]
    public string DelayText => DelayMs + " мс";

    /// <summary>
    /// An address containing a colon is treated as an IPv6 literal and put in brackets so the port
    /// separator stays clear: "2001:db8::1" with port 443 gives "[2001:db8::1]:443", while
    /// "example.com" gives "example.com:443".
    /// </summary>
    [JsonIgnore]
    public string DisplayAddress =>
        (Address.Contains(':') ? "[" + Address + "]" : Address) + ":" + Port;

    /// <summary>
    /// The default arm falls back to the enum identifier, so a protocol added to ProfileProtocol
    /// without its own arm still shows a name.
    /// </summary>
    [JsonIgnore]
    public string DisplayProtocol => Protocol switch
    {
        ProfileProtocol.Vless => "VLESS",
        ProfileProtocol.Vmess => "VMess",
        ProfileProtocol.Trojan => "Trojan",
        ProfileProtocol.Shadowsocks => "Shadowsocks",
        ProfileProtocol.Socks => "SOCKS",
        ProfileProtocol.Http => "HTTP",
        ProfileProtocol.Wireguard => "WireGuard",
        _ => Protocol.ToString(),
    };
}
