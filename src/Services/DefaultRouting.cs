/*
 * Builds the three built-in routing profiles. Each profile is an ordered list of rule items tagged
 * direct, proxy or block, and each list ends with a rule covering ports 0-65535. Every factory
 * call creates the profile and its rule lists anew, so BuildAll and the individual methods never
 * share instances; AdobeDomains likewise returns a new list on each call. Direct, Proxy and Block
 * all pass through Make and differ only in the outbound tag string. The file also declares the
 * flag description types: a record pairing a layout with colour and weight arrays and an optional
 * overlay.
 */
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>
/// Три встроенных набора правил. Отвечают за главный выбор пользователя: что идёт
/// через VPN, а что напрямую.
/// </summary>
public static class DefaultRouting
{
    /// <summary>
    /// Fixed identifiers assigned to the built-in profiles. The factory methods read these
    /// constants rather than literal strings, so any other code comparing against them stays in
    /// step with the profiles.
    /// </summary>
    public const string IdAll = "builtin-all";
    public const string IdExceptRu = "builtin-except-ru";
    public const string IdBlockedOnly = "builtin-blocked-only";

    /// <summary>
    /// Returns the profiles in the order ExceptRu, BlockedOnly, Everything. The same Adobe domain
    /// list is sent through the VPN in ExceptRu and Everything, but goes direct in BlockedOnly.
    /// Only ExceptRu and BlockedOnly use the IPIfNonMatch strategy; Everything uses AsIs and has no
    /// geoip entries apart from the private range.
    /// </summary>
    public static List<RoutingProfile> BuildAll() => new()
    {
        ExceptRu(), BlockedOnly(), Everything(),
    };

    /// <summary>Домены Adobe и Creative Cloud.</summary>
    static List<string> AdobeDomains() =>
    [
        "domain:adobe.io",
        "domain:adobelogin.com",
        "domain:adobess.com",
        "full:aepxlg.adobe.com",
        "full:hbrt.adobe.com",
    ];

    /// <summary>Российские сайты и IP — напрямую, всё остальное — через VPN.</summary>
    public static RoutingProfile ExceptRu() => new()
    {
        Id = IdExceptRu,
        Name = "Кроме РФ",
        Description = "Российские сайты и сервисы — напрямую, весь остальной "
                      + "интернет — через VPN. Подходит для большинства.",
        DomainStrategy = "IPIfNonMatch",
        IsBuiltIn = true,
        Rules = new()
        {
            Direct("Локальная сеть", ip: new() { "geoip:private" }),
            Direct("Локальные домены", new() { "geosite:private" }),
            Proxy("Adobe и Creative Cloud", AdobeDomains()),
            Block("Реклама и трекеры", new() { "geosite:category-ads-all" }),
            Direct("Проверка связи Windows", new()
            {
                "domain:msftconnecttest.com", "domain:msftncsi.com",
                "domain:connectivity-check.ubuntu.com",
            }),
            Direct("Торренты напрямую", protocol: new() { "bittorrent" }),
            Direct("Госуслуги и госсайты", new() { "geosite:category-gov-ru" }),
            Direct("Банки и платежи", new() { "geosite:category-bank-ru" }),
            Direct("Работает только из РФ", new() { "geosite:ru-available-only-inside" }),
            Direct("Российские сайты", new() { "geosite:category-ru" }),
            Direct("Российские IP", ip: new() { "geoip:ru" }),
            Proxy("Всё остальное — через VPN", port: "0-65535"),
        },
    };

    /// <summary>Через VPN — только заблокированные сайты и IP, всё остальное — напрямую.</summary>
    public static RoutingProfile BlockedOnly() => new()
    {
        Id = IdBlockedOnly,
        Name = "Только заблокированное",
        Description = "Через VPN идёт только то, что заблокировано в РФ. "
                      + "Максимальная скорость и меньше всего сломанных сайтов, но список "
                      + "может отставать от реальности.",
        DomainStrategy = "IPIfNonMatch",
        IsBuiltIn = true,
        Rules = new()
        {
            Direct("Локальная сеть", ip: new() { "geoip:private" }),
            Direct("Локальные домены", new() { "geosite:private" }),
            Direct("Adobe и Creative Cloud", AdobeDomains()),
            Block("Реклама и трекеры", new() { "geosite:category-ads-all" }),
            Direct("Торренты напрямую", protocol: new() { "bittorrent" }),
            Proxy("Заблокированные сайты", new()
            {
                "geosite:ru-blocked", "geosite:refilter",
            }),
            Proxy("Заблокированные IP", ip: new()
            {
                "geoip:ru-blocked", "geoip:re-filter",
            }),
            Direct("Всё остальное — напрямую", port: "0-65535"),
        },
    };

    /// <summary>Весь трафик через VPN, кроме локальной сети; реклама блокируется.</summary>
    public static RoutingProfile Everything() => new()
    {
        Id = IdAll,
        Name = "Всё через VPN",
        Description = "Весь трафик идёт через сервер. Простой режим, но российские банки "
                      + "и госуслуги, скорее всего, работать не будут.",
        DomainStrategy = "AsIs",
        IsBuiltIn = true,
        Rules = new()
        {
            Direct("Локальная сеть", ip: new() { "geoip:private" }),
            Direct("Локальные домены", new() { "geosite:private" }),
            Proxy("Adobe и Creative Cloud", AdobeDomains()),
            Block("Реклама и трекеры", new() { "geosite:category-ads-all" }),
            Proxy("Весь трафик", port: "0-65535"),
        },
    };

    /// <summary>
    /// Direct, Proxy and Block take the same optional matchers and differ only in the tag they hand
    /// to Make. Callers pass named arguments such as ip:, protocol: or port:, so any matcher not
    /// named stays null.
    /// </summary>
    static RoutingRuleItem Direct(string remarks, List<string>? domain = null,
        List<string>? ip = null, List<string>? protocol = null,
        List<string>? process = null, string? port = null)
        => Make("direct", remarks, domain, ip, protocol, process, port);

    static RoutingRuleItem Proxy(string remarks, List<string>? domain = null,
        List<string>? ip = null, List<string>? protocol = null,
        List<string>? process = null, string? port = null)
        => Make("proxy", remarks, domain, ip, protocol, process, port);

    static RoutingRuleItem Block(string remarks, List<string>? domain = null,
        List<string>? ip = null, List<string>? protocol = null,
        List<string>? process = null, string? port = null)
        => Make("block", remarks, domain, ip, protocol, process, port);

    /// <summary>
    /// Copies each argument into a new rule and always sets Enabled to true. The lists are assigned
    /// by reference, not copied, so a list passed in becomes the rule's own list.
    /// </summary>
    static RoutingRuleItem Make(string tag, string remarks, List<string>? domain,
        List<string>? ip, List<string>? protocol, List<string>? process, string? port)
        => new()
        {
            OutboundTag = tag, Remarks = remarks, Enabled = true,
            Domain = domain, Ip = ip, Protocol = protocol, Process = process, Port = port,
        };
}

/// <summary>
/// Overlay defaults to None and both overlay colours to null. A flag with no overlay therefore
/// needs only a layout, the colour array and the matching weight array.
/// </summary>
public sealed record FlagSpec(FlagLayout Layout, string[] Colors, double[] Weights,
    FlagOverlay Overlay = FlagOverlay.None,
    string? OverlayColor = null, string? OverlayColor2 = null);

/// <summary>
/// The members have no explicit values, so they are numbered 0, 1 and 2 in declaration order.
/// Reordering them changes any numeric value that has been stored.
/// </summary>
public enum FlagLayout
{
    Horizontal,
    Vertical,
    Solid,
}

/// <summary>
/// None is the first member and so has the value 0, which makes it default(FlagOverlay). The
/// remaining members take consecutive values in declaration order.
/// </summary>
public enum FlagOverlay
{
    None,
    FinlandCross,
    Canton,
    UnionJack,
    NordicCross,
    CrescentStar,
    KazakhSun,
    BolnisiCross,
    Triangle,
    SwissCross,
    Disc,
    SingaporeCrescent,
    Bauhinia,
    Taegeuk,
    MapleLeaf,
    BarLeft,
    StarOfDavid,
    BelarusOrnament,
    SmallDisc,
    Diamond,
    Cross,
    SplitDisc,
    Crescent,
}
