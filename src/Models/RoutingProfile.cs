/*
 * Models routing rule sets. A set holds ordered rules, and each rule matches on lists (domains,
 * IPs, processes, protocols, inbound tags, sources) plus port and network strings, then names an
 * outbound tag. From the conditions that are present, rules work out IsEmpty, IsCatchAll and a
 * short Summary. OutboundTags encodes a rule that targets one saved server as "server:" plus the
 * profile Id and turns it into the core's "srv-" tag.
 */
using System.Text.Json.Serialization;

namespace LiteVpn.Models;

/// <summary>Набор правил маршрутизации.</summary>
public sealed class RoutingProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string DomainStrategy { get; set; } = "IPIfNonMatch";
    public bool IsBuiltIn { get; set; }
    /// <summary>
    /// Clone treats a null Rules as empty, gives the copy a new Id and sets IsBuiltIn to false, so
    /// edits to the copy never count as edits to a built-in set.
    /// </summary>
    public List<RoutingRuleItem> Rules { get; set; } = [];

    /// <summary>Независимая копия под новым Id; копия встроенного набора — уже пользовательская.</summary>
    public RoutingProfile Clone() => new()
    {
        Name = Name,
        Description = Description,
        DomainStrategy = DomainStrategy,
        IsBuiltIn = false,
        Rules = (Rules ?? []).Select(r => r.Clone()).ToList(),
    };
}

/// <summary>Одно правило: условия и куда направить подходящий трафик.</summary>
public sealed class RoutingRuleItem
{
    public string Remarks { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>proxy, direct, block или тег сервера (<see cref="OutboundTags"/>).</summary>
    public string OutboundTag { get; set; } = "proxy";
    public List<string>? Domain { get; set; }
    public List<string>? Ip { get; set; }
    public List<string>? Process { get; set; }
    public List<string>? Protocol { get; set; }
    public List<string>? InboundTag { get; set; }
    public List<string>? Source { get; set; }
    public string? Port { get; set; }
    public string? Network { get; set; }

    /// <summary>
    /// A null list and an empty list both mean "no condition", so every check below treats them
    /// alike.
    /// </summary>
    static bool Has(List<string>? list) => list is { Count: > 0 };

    bool HasListCondition =>
        Has(Domain) || Has(Ip) || Has(Process) || Has(Protocol) || Has(InboundTag) || Has(Source);

    /// <summary>Ни одного условия.</summary>
    [JsonIgnore]
    public bool IsEmpty =>
        !HasListCondition && string.IsNullOrWhiteSpace(Port) && string.IsNullOrWhiteSpace(Network);

    /// <summary>Правило на весь трафик: все порты или только условие сети.</summary>
    [JsonIgnore]
    public bool IsCatchAll =>
        !HasListCondition
        && (Port?.Trim() is "0-65535" or "1-65535"
            || (string.IsNullOrWhiteSpace(Port) && !string.IsNullOrWhiteSpace(Network)));

    /// <summary>Краткое описание условий.</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            // Catch-all is checked first, so a rule with no list conditions and Port "1-65535"
            // (after Trim), or with a blank Port and only Network "udp", reads as all remaining
            // traffic rather than listing its port or network.
            if (IsCatchAll) return "весь остальной трафик";
            var parts = new List<string>();
            // At most three items are shown and the rest are counted: Domain ["a","b","c","d","e"]
            // gives "сайты: a, b, c и ещё 2".
            void Add(string label, List<string>? list)
            {
                if (!Has(list)) return;
                parts.Add(label + ": " + string.Join(", ", list!.Take(3)) + (list!.Count > 3 ? $" и ещё {list.Count - 3}" : ""));
            }
            Add("сайты", Domain);
            Add("IP", Ip);
            Add("программы", Process);
            Add("протоколы", Protocol);
            Add("входы", InboundTag);
            Add("источники", Source);
            if (!string.IsNullOrWhiteSpace(Port)) parts.Add("порты: " + Port);
            if (!string.IsNullOrWhiteSpace(Network)) parts.Add("сеть: " + Network);
            // Parts are joined with "; " in a fixed order, lists first and then port and network,
            // and a rule with no conditions at all reads "без условий".
            return parts.Count == 0 ? "без условий" : string.Join("; ", parts);
        }
    }

    /// <summary>
    /// ToList gives the new rule its own lists, and null lists stay null so that "no condition"
    /// keeps its meaning in the copy.
    /// </summary>
    public RoutingRuleItem Clone() => new()
    {
        Remarks = Remarks,
        Enabled = Enabled,
        OutboundTag = OutboundTag,
        Domain = Domain?.ToList(),
        Ip = Ip?.ToList(),
        Process = Process?.ToList(),
        Protocol = Protocol?.ToList(),
        InboundTag = InboundTag?.ToList(),
        Source = Source?.ToList(),
        Port = Port,
        Network = Network,
    };
}

/// <summary>Теги правил, которые направляют трафик через конкретный сохранённый сервер.</summary>
public static class OutboundTags
{
    const string ServerPrefix = "server:";
    const string CorePrefix = "srv-";

    /// <summary>
    /// The tag needs at least one character after the prefix and the match is case-sensitive, so
    /// "server:" alone and "Server:x" are both not server tags.
    /// </summary>
    public static bool IsServer(string? tag) =>
        tag is { Length: > 0 } && tag.StartsWith(ServerPrefix, StringComparison.Ordinal) && tag.Length > ServerPrefix.Length;

    /// <summary>
    /// The round trip for profile "ab12": ForServer gives "server:ab12", ServerId gives back
    /// "ab12", and CoreTag gives "srv-ab12".
    /// </summary>
    public static string ForServer(string profileId) => ServerPrefix + profileId;

    /// <summary>Id сервера из тега правила; null — тег не серверный.</summary>
    public static string? ServerId(this string? tag) => IsServer(tag) ? tag![ServerPrefix.Length..] : null;

    /// <summary>Тег исходящего соединения ядра для этого сервера.</summary>
    public static string? CoreTag(string? tag) => ServerId(tag) is { } id ? CorePrefix + id : null;

    /// <summary>
    /// Any tag other than direct or block is labeled as going through the VPN, including "proxy"
    /// and per-server tags.
    /// </summary>
    public static string Label(string tag) => tag switch
    {
        "direct" => "напрямую",
        "block" => "блокировать",
        _ => "через VPN",
    };
}
