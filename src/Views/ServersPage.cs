using System;
using System.Collections.Generic;
using System.Linq;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;

namespace LiteVpn.Views
{
    /// <summary>
    /// Plain rows of the Servers sidebar — everything here is data, so the grouping
    /// logic can be exercised without constructing any UI control.
    /// </summary>
    /// <param name="Title">Section header text.</param>
    /// <param name="Note">Numbers and dates inside the header; empty when there are none.</param>
    public sealed record SectionRow(string Title, string Note);

    /// <summary>One saved subscription, as shown in the sidebar: name, numbers, and — when the host refused — why nothing was fetched instead.</summary>
    public sealed record SubscriptionRow(string Id, string Title, string Info, string Warning = "");

    /// <summary>
    /// One row of the Servers list, wrapping a shared <see cref="ProfileItem"/>.
    /// </summary>
    public sealed record ServerRow(ProfileItem Profile, bool IsActive, string Source)
    {
        public string Id          { get { return Profile.Id; } }
        /// <summary>The entry name exactly as it arrived, or the address when it has none.</summary>
        public string RawName
        {
            get
            {
                if (Profile.Remarks.Length == 0) return Profile.DisplayAddress;
                return Profile.Remarks;
            }
        }
        /// <summary>
        /// The entry name as it's displayed, as supplied by the country table. Falls back to
        /// the remarks when the table has nothing, and to the address when the remarks are empty.
        /// </summary>
        public string Name
        {
            get
            {
                // Empty remarks return early, so the country table is only asked about a non-empty
                // name.
                if (Profile.Remarks.Length == 0) return Profile.DisplayAddress;
                string displayName = ServerCountry.DisplayName(Profile.Remarks);
                return displayName.Length > 0 ? displayName : Profile.Remarks;
            }
        }
        /// <summary>The original name when the displayed one differs from it; otherwise null.</summary>
        public string NameTooltip
        {
            get
            {
                // With empty remarks, both names are the address, so there is no tooltip.
                return string.Equals(Name, RawName, StringComparison.Ordinal) ? null : RawName;
            }
        }
        /// <summary>
        /// For example, protocol "P", address "A" and source "S" give "P · A · S". An empty source
        /// gives "P · A".
        /// </summary>
        public string Details     { get { return Profile.DisplayProtocol + " · " + Profile.DisplayAddress + (Source.Length > 0 ? " · " + Source : ""); } }
        public string DelayText
        {
            get
            {
                switch (Profile.DelayMs)
                {
                    case -2: return "нет ответа";
                    case -1: return "—";
                    // Only -1 and -2 get fixed texts; every other value uses the profile's own
                    // text.
                    default: return Profile.DelayText;
                }
            }
        }
        /// <summary>"ok" (&lt; 100 ms), "warn" (≥ 100 ms), "bad" (no reply) or "none".</summary>
        public string DelayKind
        {
            get
            {
                int ms = Profile.DelayMs;
                // The 100 ms check runs first, but -1 and -2 are below it, so the order only
                // decides ties above 100. For example, 250 gives "warn" and 40 gives "ok". Any
                // other negative value also falls through to "ok".
                if (ms >= 100) return "warn";
                if (ms == ConnectivityTester.Timeout) return "bad";
                if (ms == ConnectivityTester.Untested) return "none";
                return "ok";
            }
        }
        public bool   IsFavorite  { get { return Profile.Favorite; } }
        /// <summary>
        /// ISO country code, or "" when we don't know the country at all.
        /// </summary>
        public string Country     { get { return Profile.CountryCode; } }
        /// <summary>Full country name for the combobox; tells the user where to change it when they can't.</summary>
        public string CountryName
        {
            get
            {
                string name = ServerCountry.Name(Profile.CountryCode);
                // An empty name from the table counts as an unknown country.
                return name.Length > 0 ? name + " — изменить: ⋯ → Страна…" : "Страна не определена — ⋯ → Страна…";
            }
        }
    }

    /// <summary>
    /// The sidebar is "Избранное" + one "Свои ссылки" + one group per saved subscription.
    /// </summary>
    public sealed record ServerGroup(string Kind, string Title, string Note, string SubId, List<ServerRow> Servers, string Warning = "")
    {
        /// <summary><see cref="Servers"/> already exists, but a count has to be human-shaped in XAML.</summary>
        public int Count { get { return Servers.Count; } }
    }

    public static class ServerGroups
    {
        /// <summary>
        /// Rows are read top-down: a SectionRow or a SubscriptionRow opens a group, and every
        /// ServerRow attaches to the most recent group. A server can arrive with no group
        /// open — those land in a plain "Свои ссылки" rather than being dropped.
        /// </summary>
        public static List<ServerGroup> Fold(IEnumerable<object> rows, bool hideEmpty)
        {
            List<ServerGroup> groups = new List<ServerGroup>();
            ServerGroup current = null;
            foreach (object row in rows)
            {
                // Rows of any other type match no case and are skipped without closing the current
                // group.
                switch (row)
                {
                    case SectionRow section:
                        // Only an exact, ordinal match on this title makes a favourites group.
                        // Every other section becomes "Свои ссылки" whatever its own title, and
                        // keeps only its note.
                        bool fav = section.Title == "Избранное";
                        current = new ServerGroup(fav ? "fav" : "own", fav ? "Избранное" : "Свои ссылки", section.Note, "", new List<ServerRow>());
                        groups.Add(current);
                        break;
                    case SubscriptionRow sub:
                        current = new ServerGroup("sub", sub.Title, sub.Info, sub.Id, new List<ServerRow>(), sub.Warning);
                        groups.Add(current);
                        break;
                    case ServerRow server:
                        // This covers servers that come before any header. The implicit group
                        // stays current, so later servers join it until a header arrives.
                        if (current == null)
                        {
                            current = new ServerGroup("own", "Свои ссылки", "", "", new List<ServerRow>());
                            groups.Add(current);
                        }
                        current.Servers.Add(server);
                        break;
                }
            }
            // Filtering happens after folding, so each server still lands in the group that opened
            // above it. When hideEmpty is false, the same list is returned unfiltered.
            return hideEmpty ? groups.Where(g => g.Servers.Count > 0).ToList() : groups;
        }
    }
}
