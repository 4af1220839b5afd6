using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>
/// Resolved destinations for rules pinned to a server: each server target maps to the
/// core tag it will leave on — the active profile → <c>proxy</c>, another saved server → its own tag,
/// a vanished one → <c>proxy</c> plus a warning.
/// </summary>
public sealed class PinnedServers
{
    private readonly Dictionary<string, string> _map = new(StringComparer.Ordinal);

    /// <summary>The core tag a target leaves on — <c>proxy</c> for the active profile or anything not pinned.</summary>
    public string Resolve(string target) => _map.TryGetValue(target, out var t) ? t : "proxy";

    /// <summary>The other saved servers that rules target, each needing its own outbound.</summary>
    public List<Entry> Extra { get; } = [];

    /// <summary>Resolves every enabled rule's server target. A target that is no longer among the saved
    /// profiles falls back to <c>proxy</c> with a warning.</summary>
    public static PinnedServers Resolve(RoutingProfile routing, ProfileItem active, IReadOnlyCollection<ProfileItem>? all, List<string> warnings)
    {
        var r = new PinnedServers();
        foreach (var rule in routing.Rules.Where(x => x.Enabled))
        {
            var outbound = rule.OutboundTag ?? "";
            // Each target is resolved once. Rules sharing a target share one outbound and one
            // Extra entry. A vanished target gives a single warning, naming the first rule that
            // used it.
            if (!OutboundTags.IsServer(outbound) || r._map.ContainsKey(outbound)) continue;
            var id = OutboundTags.ServerId(outbound);
            // The active profile already leaves on proxy, so it gets no extra outbound.
            if (id == active.Id) { r._map[outbound] = "proxy"; continue; }
            // With no list of saved profiles, every target other than the active one counts as
            // vanished.
            var profile = all?.FirstOrDefault(p => p.Id == id);
            if (profile == null)
            {
                // A blank rule name is replaced by a fixed placeholder in the warning.
                var name = string.IsNullOrWhiteSpace(rule.Remarks) ? "без имени" : rule.Remarks;
                warnings.Add("Правило «" + name + "» ссылается на удалённый сервер — используется основной.");
                r._map[outbound] = "proxy";
                continue;
            }
            var tag = OutboundTags.CoreTag(outbound);
            r._map[outbound] = tag;
            r.Extra.Add(new(tag, profile));
        }
        return r;
    }

    /// <summary>An outbound to materialize for a pinned server's payload, under the stable core tag its rules name.</summary>
    public sealed record Entry(string CoreTag, ProfileItem Profile);
}
