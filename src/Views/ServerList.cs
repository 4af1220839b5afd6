using LiteVpn.Models;

namespace LiteVpn.Views;

/// <summary>
/// Сборка списка серверов: раздел «Избранное», группы подписок и свои ссылки.
/// </summary>
public static class ServerList
{
    public static string Endpoint(ProfileItem p) => $"{p.Address}:{p.Port}";

    private static string Identity(ProfileItem p)
    {
        return $"{Endpoint(p)}|{p.Id2}|{p.Path}|{p.ServiceName}|{p.RequestHost}";
    }

    private static string Route(ProfileItem p) => $"{Endpoint(p)}|{p.Path}|{p.ServiceName}|{p.RequestHost}";

    /// <summary>
    /// Тот же сервер среди «among»: по адресу и порту, не по Id.
    /// </summary>
    public static ProfileItem? Same(IEnumerable<ProfileItem> among, ProfileItem what) =>
        among.FirstOrDefault(p => string.Equals(Endpoint(p), Endpoint(what), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Перенести «избранное» со старого списка на свежий: сервер остаётся в избранном,
    /// если в свежем списке есть запись с той же полной identity.
    /// </summary>
    public static void CarryFavorites(IEnumerable<ProfileItem> stale, IEnumerable<ProfileItem> fresh)
    {
        var favorite = stale.Where(p => p.Favorite).Select(static p => Identity(p))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every fresh flag is overwritten, so any entry without a matching stale favourite ends up
        // false.
        foreach (var n in fresh) n.Favorite = favorite.Contains(Identity(n));
    }

    public static void CarryIdentity(IEnumerable<ProfileItem> stale, IEnumerable<ProfileItem> fresh)
    {
        // Сначала строгие проходы, затем более слабые — только для ещё не связанных
        // новых записей; по одному адресу связываем лишь при единственном кандидате.
        var old = stale.ToList();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var candidates = fresh.ToList();
        var mapped = new Dictionary<ProfileItem, ProfileItem>();

        ProfileItem? Pick(ProfileItem p, Func<ProfileItem, bool> match, bool onlyIfSingle)
        {
            var found = old.Where(o => !taken.Contains(o.Id) && match(o)).ToList();
            // Precedence is Count == 0 || (onlyIfSingle && Count > 1), so the endpoint level links
            // only when exactly one untaken old entry shares the address.
            if (found.Count == 0 || onlyIfSingle && found.Count > 1) return null;
            // Among equal candidates, the old entry with the same Remarks wins; otherwise the
            // first in stale order.
            var chosen = found.FirstOrDefault(o => string.Equals(o.Remarks, p.Remarks, StringComparison.Ordinal)) ?? found[0];
            // Each old Id links to at most one new entry, so later passes cannot reuse it.
            taken.Add(chosen.Id);
            return chosen;
        }

        (Func<ProfileItem, string> Key, bool SingleTarget)[] levels =
        {
            (static p => Identity(p), false),
            (Route, false),
            (Endpoint, true)
        };

        // Strictest first: full identity, then route without Id2, then the endpoint alone.
        foreach (var level in levels)
        {
            foreach (var n in candidates)
            {
                if (mapped.ContainsKey(n)) continue;
                var value = level.Key(n);
                var match = Pick(n, o => string.Equals(level.Key(o), value, StringComparison.OrdinalIgnoreCase), level.SingleTarget);
                if (match is not null) mapped[n] = match;
            }
        }

        foreach (var n in candidates)
        {
            // Unmatched new entries keep their own Id and lose the favourite mark.
            if (!mapped.TryGetValue(n, out var p)) { n.Favorite = false; continue; }
            // The old Id carries over, so an activeId stored before the refresh still matches.
            n.Id = p.Id;
            n.Country = p.Country;
            // Под новой записью остаётся тот же запрошенный путь; при смене пути
            // отдельный совместимый сервер нужно перевыбрать явно.
            n.Favorite = p.Favorite && string.Equals(Identity(p), Identity(n), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static List<object> Build(IReadOnlyList<ProfileItem> profiles, IReadOnlyList<SubscriptionItem> subscriptions,
        string? activeId, Func<SubscriptionItem, string> describe, Func<SubscriptionItem, string?>? warningOf = null,
        bool favoritesOnly = false, bool keepFavoritesInGroups = false)
    {
        var rows = new List<object>();
        Func<string, string> sourceOf = subId =>
        {
            var sub = subscriptions.FirstOrDefault(s => s.Id == subId);
            // A group is labelled by Remarks, or by Url when Remarks is empty; an unknown
            // subscription gives "".
            return sub is null ? "" : sub.Remarks.Length > 0 ? sub.Remarks : sub.Url;
        };
        Func<ProfileItem, string, ServerRow> make = (p, source) => new ServerRow(p, p.Id == activeId, source);

        var fav = profiles.Where(p => p.Favorite).ToList();
        if (fav.Count > 0)
        {
            rows.Add(new SectionRow("Избранное", ""));
            foreach (var f in fav) rows.Add(make(f, sourceOf(f.SubId)));
        }
        if (favoritesOnly) return rows;

        foreach (var sub in subscriptions)
        {
            rows.Add(new SubscriptionRow(sub.Id, sourceOf(sub.Id), describe(sub), warningOf?.Invoke(sub) ?? ""));
            // Избранные уже показаны в своём разделе — не задвоим
            foreach (var p in profiles.Where(p => p.SubId == sub.Id && (keepFavoritesInGroups || !p.Favorite)))
                rows.Add(make(p, ""));
        }

        // Profiles whose SubId matches no subscription count as hand-added.
        var own = profiles.Where(p => (keepFavoritesInGroups || !p.Favorite) && subscriptions.All(s => s.Id != p.SubId)).ToList();
        if (own.Count > 0)
        {
            // The header is skipped when nothing is listed above, unless keepFavoritesInGroups is
            // set.
            if (rows.Count > 0 || keepFavoritesInGroups) rows.Add(new SectionRow("Свои ссылки", ""));
            foreach (var p in own) rows.Add(make(p, ""));
        }

        return rows;
    }
}
