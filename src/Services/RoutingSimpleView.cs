/*
 * Builds a simplified view of a routing profile's field rules for display, and edits those rules
 * in place from quick user actions. Build scans the rules that come before the last catch-all
 * rule. It turns rules with conditions or pure geo lists into category rows, and every other
 * enabled rule into per-token chips grouped by sanitized outbound tag, filtered by an optional
 * search string. QuickAdd normalizes what the user typed, rejects duplicates, and appends the
 * token to a matching plain rule or to a new rule. RemoveEntry finds its rule by the index stored
 * in a chip, so chips are only meaningful until the rule list changes.
 */
using System.Text.RegularExpressions;
using LiteVpn.Core;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>Представление «умные правила» поверх type=field в routing.json.</summary>
public static partial class RoutingSimpleView
{
    /// <summary>
    /// RuleIndex is the rule's position in profile.Rules. Kind is one of "pinned", "direct",
    /// "block" or "proxy", as chosen in Build.
    /// </summary>
    public sealed record CategoryRow(
        int RuleIndex,
        string Title,
        string Subtitle,
        string OutboundTag,
        string OutboundText,
        string Kind,
        bool Enabled);

    /// <summary>
    /// One domain or IP token of a rule. RawToken is the trimmed stored text that RemoveEntry
    /// matches, and ServerBadge is empty unless the rule is pinned to a server tag.
    /// </summary>
    public sealed record EntryChip(
        int RuleIndex,
        string RawToken,
        string DisplayText,
        bool IsIp,
        string OutboundTag,
        string ServerBadge)
    {
        public bool HasServerBadge => ServerBadge.Length > 0;
    }

    public sealed class Snapshot
    {
        public List<CategoryRow> Categories { get; init; } = [];
        public List<EntryChip> DirectSites { get; init; } = [];
        public List<EntryChip> ProxySites { get; init; } = [];
        public List<EntryChip> BlockSites { get; init; } = [];
        public List<string> ProcessRuleNames { get; init; } = [];
        public bool HasActiveCategoryRu { get; init; }
        /// <summary>
        /// True for a non-built-in profile whose default action is proxy and which sends geoip:ru
        /// direct, but either has no enabled direct geosite:category-ru before the catch-all or
        /// uses the AsIs domain strategy.
        /// </summary>
        public bool NeedsRuBypassRepair { get; init; }
    }

    /// <summary>
    /// tagLabel receives the raw outbound tag and supplies the human text used for rows and server
    /// badges. A null or blank search shows everything.
    /// </summary>
    public static Snapshot Build(RoutingProfile profile, Func<string, string> tagLabel, string? search = null)
    {
        var q = (search ?? "").Trim();
        // Rules at or after the last catch-all are never shown; with no catch-all, every rule is
        // scanned.
        var catchAllIndex = profile.Rules.FindLastIndex(r => r.IsCatchAll);
        var stop = catchAllIndex >= 0 ? catchAllIndex : profile.Rules.Count;

        var categories = new List<CategoryRow>();
        var direct = new List<EntryChip>();
        var proxy = new List<EntryChip>();
        var block = new List<EntryChip>();
        var processNames = new List<string>();
        var hasCategoryRu = false;

        for (var i = 0; i < stop; i++)
        {
            var r = profile.Rules[i];
            var ob = Sanitize.OutboundTag(r.OutboundTag);
            var isServerPin = OutboundTags.IsServer(ob);
            // The server check comes first, so a server tag yields "pinned" even for category
            // rules; any other tag that is not direct or block counts as "proxy".
            var kind = isServerPin ? "pinned" : ob == "direct" ? "direct" : ob == "block" ? "block" : "proxy";
            var obText = tagLabel(r.OutboundTag);

            // Process names are collected before the enabled check and the search filter, so every
            // process rule before the catch-all is listed.
            if (r.Process is { Count: > 0 })
            {
                var pname = string.IsNullOrWhiteSpace(r.Remarks)
                    ? string.Join(", ", r.Process.Take(2))
                    : r.Remarks.Trim();
                processNames.Add(pname);
            }

            // Set before search filtering, so the repair flag does not depend on what the user
            // searched for.
            if (r.Enabled && ob == "direct" && r.Domain is { Count: > 0 }
                && r.Domain.Any(d => Sanitize.Domain(d).Equals("geosite:category-ru", StringComparison.OrdinalIgnoreCase)))
                hasCategoryRu = true;

            if (IsCategoryOrSystemRule(r))
            {
                var (title, sub) = DescribeCategory(r);
                // Category rows match the search on title, subtitle or the rule's Summary.
                // Disabled category rules are still listed, carrying their Enabled flag.
                if (q.Length > 0 && !title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    && !sub.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                    && !r.Summary.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                    continue;
                categories.Add(new CategoryRow(i, title, sub, r.OutboundTag, obText, kind, r.Enabled));
                continue;
            }

            // Disabled plain rules produce no chips at all.
            if (!r.Enabled)
                continue;

            var badge = isServerPin ? ShortServerBadge(obText) : "";
            // Server-pinned rules land in the proxy list, told apart only by their badge.
            List<EntryChip> bucket = ob == "direct" ? direct : ob == "block" ? block : proxy;

            if (r.Domain is { Count: > 0 })
            {
                foreach (var t in r.Domain)
                {
                    var raw = (t ?? "").Trim();
                    if (raw.Length == 0) continue;
                    var disp = DisplayDomain(raw);
                    // A domain chip is kept if the query occurs in the display text, the raw token
                    // or the rule's remarks; for example, "ozon" matches "domain:ozon.ru".
                    if (q.Length > 0 && !disp.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        && !raw.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        && !r.Remarks.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    bucket.Add(new EntryChip(i, raw, disp, false, r.OutboundTag, badge));
                }
            }
            // A rule holding both lists yields chips of both kinds, all carrying the same rule
            // index.
            if (r.Ip is { Count: > 0 })
            {
                foreach (var t in r.Ip)
                {
                    var raw = (t ?? "").Trim();
                    if (raw.Length == 0) continue;
                    if (q.Length > 0 && !raw.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        && !r.Remarks.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    bucket.Add(new EntryChip(i, raw, raw, true, r.OutboundTag, badge));
                }
            }
        }

        // Without a catch-all rule the default action is taken to be proxy.
        var defAction = catchAllIndex >= 0
            ? Sanitize.OutboundTag(profile.Rules[catchAllIndex].OutboundTag)
            : "proxy";
        // Unlike hasCategoryRu, this scan covers every rule, including those after the catch-all.
        var ruDirect = profile.Rules.Any(r =>
            r.Enabled
            && Sanitize.OutboundTag(r.OutboundTag) == "direct"
            && r.Ip is { Count: > 0 } ips
            && ips.Any(ip => Sanitize.Ip(ip).Equals("geoip:ru", StringComparison.OrdinalIgnoreCase)));
        // Example: a custom profile whose catch-all is proxy and which has an enabled direct
        // geoip:ru rule needs repair if category-ru is absent, or if it is present but
        // DomainStrategy is "asis" in any letter case.
        var needsRepair =
            !profile.IsBuiltIn
            && defAction == "proxy"
            && ruDirect
            && (!hasCategoryRu || string.Equals(profile.DomainStrategy, "AsIs", StringComparison.OrdinalIgnoreCase));

        return new Snapshot
        {
            Categories = categories,
            DirectSites = direct,
            ProxySites = proxy,
            BlockSites = block,
            ProcessRuleNames = processNames,
            HasActiveCategoryRu = hasCategoryRu,
            NeedsRuBypassRepair = needsRepair,
        };
    }

    /// <summary>
    /// Normalized holds the display form of the stored token, without any prefix.
    /// </summary>
    public sealed record QuickAddResult(bool Added, bool IsIp, string Normalized, string Message);

    /// <summary>Добавить сайт в первый пользовательский домен-only rule нужного типа.</summary>
    public static QuickAddResult QuickAdd(RoutingProfile profile, string rawInput, string outboundTag)
    {
        // Returns "" for empty or non-domain-like input, which ends the call here with Added
        // false.
        var token = NormalizeUserInput(rawInput, out var isIp);
        if (token.Length == 0)
            return new QuickAddResult(false, false, "", "Введите адрес сайта (например, ozon.ru) или IP-адрес.");

        var tag = Sanitize.OutboundTag(outboundTag);
        var ruleTitle = tag switch
        {
            "direct" => "Мои сайты напрямую",
            "block" => "Заблокированные сайты",
            _ => "Мои сайты через VPN",
        };
        // IP tokens are stored as given. A bare domain gets the "domain:" prefix, so "ozon.ru"
        // becomes "domain:ozon.ru", while "full:", "keyword:" and "geosite:" tokens are kept as
        // they are.
        var storedToken = isIp ? token : (token.StartsWith("domain:", StringComparison.OrdinalIgnoreCase)
                                  || token.StartsWith("full:", StringComparison.OrdinalIgnoreCase)
                                  || token.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase)
                                  || token.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
            ? token
            : "domain:" + token;
        // The duplicate check looks only at enabled rules with the same sanitized tag before the
        // catch-all, comparing sanitized forms case-insensitively. The same token under another
        // tag is not detected.
        var catchAllIndex = profile.Rules.FindLastIndex(r => r.IsCatchAll);
        var stop = catchAllIndex >= 0 ? catchAllIndex : profile.Rules.Count;
        for (var i = 0; i < stop; i++)
        {
            var r = profile.Rules[i];
            if (!r.Enabled || Sanitize.OutboundTag(r.OutboundTag) != tag) continue;
            var arr = isIp ? r.Ip : r.Domain;
            if (arr is { Count: > 0 } && arr.Any(x =>
                (isIp ? Sanitize.Ip(x) : Sanitize.Domain(x)).Equals(
                    isIp ? Sanitize.Ip(storedToken) : Sanitize.Domain(storedToken),
                    StringComparison.OrdinalIgnoreCase)))
                return new QuickAddResult(false, isIp, DisplayDomain(storedToken), $"«{DisplayDomain(storedToken)}» уже есть в этом списке.");
        }

        // The target is the first plain rule for this tag, with no process, protocol, port or
        // network condition. It must either carry the standard title or already hold a list of the
        // same kind (IP or domain), and hold none of the other kind: the core matches a rule only
        // when both lists do.
        var target = profile.Rules.Take(stop).FirstOrDefault(r =>
            r.Enabled
            && Sanitize.OutboundTag(r.OutboundTag) == tag
            && !IsCategoryOrSystemRule(r)
            && r.Process is not { Count: > 0 }
            && r.Protocol is not { Count: > 0 }
            && string.IsNullOrWhiteSpace(r.Port)
            && string.IsNullOrWhiteSpace(r.Network)
            && (isIp ? r.Domain is not { Count: > 0 } : r.Ip is not { Count: > 0 })
            && (r.Remarks.Equals(ruleTitle, StringComparison.OrdinalIgnoreCase)
                || (isIp ? r.Ip is { Count: > 0 } : r.Domain is { Count: > 0 })));

        // With no suitable rule, a new enabled rule with the standard title is created.
        if (target is null)
        {
            target = new RoutingRuleItem { Remarks = ruleTitle, Enabled = true, OutboundTag = tag };
            // Placed after the leading private-address rules, so those keep priority over user
            // entries.
            profile.Rules.Insert(FindUserRuleInsertIndex(profile, stop), target);
        }

        // Creates the list on first use, then appends.
        if (isIp)
            (target.Ip ??= []).Add(storedToken);
        else
            (target.Domain ??= []).Add(storedToken);

        var hint = "";
        // The hint only adds text to the message; the entry is added either way. It requires an
        // enabled direct rule listing geosite:category-ru anywhere in the profile.
        if (!isIp && tag == "direct" && V1Migration.IsCoveredByCategoryRu(storedToken)
            && profile.Rules.Any(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
                                      && r.Domain is { Count: > 0 } ds
                                      && ds.Any(d => Sanitize.Domain(d).Equals("geosite:category-ru", StringComparison.OrdinalIgnoreCase))))
            hint = " (подсказка: домены .ru уже идут напрямую через пакет «Российские сайты»)";

        return new QuickAddResult(true, isIp, DisplayDomain(storedToken),
            $"Добавлено «{DisplayDomain(storedToken)}» → {OutboundTags.Label(tag)}{hint}");
    }

    /// <summary>
    /// Returns false when the index is out of range, the matching list is null, or no entry matches
    /// the chip's token.
    /// </summary>
    public static bool RemoveEntry(RoutingProfile profile, EntryChip chip)
    {
        if (chip.RuleIndex < 0 || chip.RuleIndex >= profile.Rules.Count) return false;
        var r = profile.Rules[chip.RuleIndex];
        var arr = chip.IsIp ? r.Ip : r.Domain;
        if (arr is null) return false;
        // Stored entries are trimmed before comparing, and every matching copy is removed.
        var removed = arr.RemoveAll(x => string.Equals(x?.Trim(), chip.RawToken, StringComparison.OrdinalIgnoreCase)) > 0;
        if (!removed) return false;
        // An emptied list is set to null, so the rule no longer has that list at all.
        if (arr.Count == 0)
        {
            if (chip.IsIp) r.Ip = null;
            else r.Domain = null;
        }
        // Removing a rule shifts every later rule down by one, so other chips from the same
        // snapshot that point past this index now name the wrong rule.
        if (r.IsEmpty && !r.IsCatchAll)
            profile.Rules.RemoveAt(chip.RuleIndex);
        return true;
    }

    /// <summary>
    /// Counts the leading rules whose IP list is all geoip:private or whose domain list is all
    /// geosite:private, stopping at the first other rule. For example, with rules [private IPs,
    /// private domains, user rule] and limit 3, it returns 2.
    /// </summary>
    private static int FindUserRuleInsertIndex(RoutingProfile profile, int limit)
    {
        var insertAt = 0;
        for (var i = 0; i < limit; i++)
        {
            var r = profile.Rules[i];
            var isService =
                (r.Ip is { Count: > 0 } ipsOnly && ipsOnly.All(x => Sanitize.Ip(x).Equals("geoip:private", StringComparison.OrdinalIgnoreCase)))
                || (r.Domain is { Count: > 0 } dOnly && dOnly.All(x => Sanitize.Domain(x).Equals("geosite:private", StringComparison.OrdinalIgnoreCase)));
            if (!isService)
                break;
            insertAt = i + 1;
        }
        // The result never exceeds the catch-all position passed as limit.
        return Math.Min(insertAt, limit);
    }

    /// <summary>
    /// True when a rule has any process, protocol, port or network condition, when every entry it
    /// has is a geosite: or geoip: reference, or when any domain contains one of three service
    /// hosts. A rule with no lists and no conditions is false.
    /// </summary>
    private static bool IsCategoryOrSystemRule(RoutingRuleItem r)
    {
        if (r.Process is { Count: > 0 } || r.Protocol is { Count: > 0 }
            || !string.IsNullOrWhiteSpace(r.Port) || !string.IsNullOrWhiteSpace(r.Network))
            return true;

        var hasDomain = r.Domain is { Count: > 0 };
        var hasIp = r.Ip is { Count: > 0 };
        // With no domain list this is true, so a rule holding only geoip entries still qualifies.
        var allGeosite = !hasDomain || r.Domain!.All(d => Sanitize.Domain(d).StartsWith("geosite:", StringComparison.OrdinalIgnoreCase));
        var allGeoip = !hasIp || r.Ip!.All(ip => Sanitize.Ip(ip).StartsWith("geoip:", StringComparison.OrdinalIgnoreCase));
        if ((hasDomain || hasIp) && allGeosite && allGeoip)
            return true;

        if (r.Domain is { Count: > 0 })
        {
            if (r.Domain.Any(d =>
            {
                var ds = Sanitize.Domain(d);
                return ds.Contains("msftconnecttest.com", StringComparison.OrdinalIgnoreCase)
                       || ds.Contains("msftncsi.com", StringComparison.OrdinalIgnoreCase)
                       || ds.Contains("adobe.io", StringComparison.OrdinalIgnoreCase);
            }))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Strips the "Через «…»" wrapper, so "Через «Amsterdam»" becomes "Amsterdam"; any other label
    /// is returned whole.
    /// </summary>
    private static string ShortServerBadge(string tagText)
    {
        if (tagText.StartsWith("Через «", StringComparison.Ordinal) && tagText.EndsWith('»'))
            return tagText["Через «".Length..^1];
        return tagText;
    }

    /// <summary>
    /// The title is the trimmed remarks, or "Правило" when they are blank. The subtitle comes from
    /// the first matching check, so order matters: category-ru together with category-bank-ru gets
    /// the combined text before either alone, and any domain match wins over the IP checks.
    /// </summary>
    private static (string Title, string Subtitle) DescribeCategory(RoutingRuleItem r)
    {
        var remarks = string.IsNullOrWhiteSpace(r.Remarks) ? "Правило" : r.Remarks.Trim();
        if (r.Domain is { Count: > 0 })
        {
            var ds = r.Domain.Select(Sanitize.Domain).ToList();
            if (ds.Any(d => d.Equals("geosite:category-ru", StringComparison.OrdinalIgnoreCase))
                && ds.Any(d => d.Equals("geosite:category-bank-ru", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Российские сайты, банки и сервисы внутри РФ");
            if (ds.Any(d => d.Equals("geosite:category-gov-ru", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Госуслуги, ФНС, mos.ru и государственные порталы");
            if (ds.Any(d => d.Equals("geosite:category-bank-ru", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Российские банки, СБП и платёжные сервисы");
            if (ds.Any(d => d.Equals("geosite:ru-available-only-inside", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Сервисы, которые не открываются с зарубежных IP");
            if (ds.Any(d => d.Equals("geosite:category-ru", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Все домены .ru, .рф, .su и крупные сервисы РФ");
            if (ds.Any(d => d.Equals("geosite:ru-blocked", StringComparison.OrdinalIgnoreCase)
                            || d.Equals("geosite:refilter", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Обновляемый список заблокированных сайтов и сервисов");
            if (ds.Any(d => d.Equals("geosite:category-ads-all", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Рекламные сети, баннеры и счётчики аналитики");
            if (ds.Any(d => d.Equals("geosite:private", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Локальные адреса и имена устройств (localhost, .local)");
            if (ds.Any(d => d.Contains("adobe.io", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Рабочие серверы Creative Cloud и генерации Photoshop");
            if (ds.Any(d => d.Contains("msftconnecttest.com", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Служебная проверка доступа к сети в Windows");
            // A lone unknown geosite shows its name, so "geosite:google" becomes "Категория
            // сервисов (google)".
            if (ds.Count == 1 && ds[0].StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
                return (remarks, "Категория сервисов (" + ds[0]["geosite:".Length..] + ")");
        }
        if (r.Ip is { Count: > 0 })
        {
            var ips = r.Ip.Select(Sanitize.Ip).ToList();
            if (ips.Any(ip => ip.Equals("geoip:private", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Домашний роутер и устройства в локальной сети");
            if (ips.Any(ip => ip.Equals("geoip:ru-blocked", StringComparison.OrdinalIgnoreCase)
                              || ip.Equals("geoip:re-filter", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "IP-адреса и подсети заблокированных сервисов");
            if (ips.Any(ip => ip.Equals("geoip:ru", StringComparison.OrdinalIgnoreCase)))
                return (remarks, "Подсети российских провайдеров и сервисов");
        }
        if (r.Protocol is { Count: > 0 } && r.Protocol.Any(p => p.Equals("bittorrent", StringComparison.OrdinalIgnoreCase)))
            return (remarks, "Трафик торрент-клиентов в обход VPN-сервера");
        // Reached only when nothing above matched. At most three names are shown, so five
        // processes show three names plus " и ещё 2".
        if (r.Process is { Count: > 0 })
        {
            var names = string.Join(", ", r.Process.Take(3));
            var more = r.Process.Count > 3 ? $" и ещё {r.Process.Count - 3}" : "";
            return (remarks, "Устаревшее правило программы: " + names + more);
        }
        // Otherwise the rule's own Summary is used as the subtitle.
        return (remarks, r.Summary);
    }

    /// <summary>
    /// Strips the first matching prefix in any letter case, so "full:mail.ru" shows as "mail.ru".
    /// geosite: tokens are left whole.
    /// </summary>
    public static string DisplayDomain(string raw)
    {
        var s = raw.Trim();
        foreach (var pre in new[] { "domain:", "full:", "keyword:", "regexp:" })
        {
            if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                return s[pre.Length..];
        }
        return s;
    }

    public static string NormalizeUserInput(string raw, out bool isIp)
    {
        isIp = false;
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";

        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(s, UriKind.Absolute, out var u) && !string.IsNullOrWhiteSpace(u.Host))
                s = u.Host;
        }
        else if (s.Contains('/'))
        {
            var slash = s.IndexOf('/');
            var host = s[..slash];
            if (!System.Net.IPAddress.TryParse(host, out _))
                s = host;
        }

        // Cuts a port, so "example.com:8080" becomes "example.com". Prefixed tokens are left
        // alone, and so is anything that parses as an IP address, such as an IPv6 address.
        var colon = s.IndexOf(':');
        if (colon > 0
            && !s.StartsWith("domain:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("full:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase)
            && !System.Net.IPAddress.TryParse(s, out _))
            s = s[..colon];

        s = s.Trim().TrimEnd('.');
        if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && s.Length > 4)
            s = s[4..];

        // Tests only the part before a slash, so a CIDR block counts as an IP entry.
        var core = s.Contains('/') ? s[..s.IndexOf('/')] : s;
        if (s.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(core, out _))
        {
            isIp = true;
            return Sanitize.Ip(s);
        }

        // Plain text must look like a host name ending in a dot and at least two letters.
        // "localhost" is rejected, and "пример.рф" is accepted.
        if (!s.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("domain:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("full:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase)
            && !DomainLikeRegex().IsMatch(s))
            return "";

        return Sanitize.Domain(s);
    }

    /// <summary>
    /// Allows Latin letters, digits, hyphens, dots and the Cyrillic block U+0400–U+04FF, followed
    /// by a final label of two or more letters.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9\-\.\u0400-\u04FF]+\.[a-zA-Z\u0400-\u04FF]{2,}$")]
    private static partial Regex DomainLikeRegex();
}
