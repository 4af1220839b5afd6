/*
 * Checks V1Migration.Analyze on an old-style routing set made active in a fresh AppState, and the
 * plan it returns.
 */
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public sealed class V1MigrationTests : TempDataDirTest
{
    [Fact]
    public void AnalyzeOfAnOldStyleSetPlansTheRuFixAndTheMergedLists()
    {
        var state = new AppState();
        // Old-style set: domains split across two direct rules, a geoip:ru rule, and a port-range
        // catch-all to proxy.
        var old = new RoutingProfile
        {
            Name = "Мой v1",
            DomainStrategy = "AsIs",
            Rules =
            [
                new RoutingRuleItem { Remarks = "Мои сайты", OutboundTag = "direct", Domain = ["domain:example.org", "domain:mysite.ru"] },
                new RoutingRuleItem { Remarks = "Ещё сайты", OutboundTag = "direct", Domain = ["domain:example.org", "domain:shop.ru", "domain:news.ru"] },
                new RoutingRuleItem { Remarks = "Россия", OutboundTag = "direct", Ip = ["geoip:ru"] },
                new RoutingRuleItem { Remarks = "Остальное", OutboundTag = "proxy", Port = "0-65535" },
            ],
        };
        state.Routings.Add(old);
        // Analyze works on the active routing, so the old set is made active.
        state.Settings.ActiveRoutingId = old.Id;

        var plan = V1Migration.Analyze(state);

        Assert.NotNull(plan);
        Assert.Equal(old.Id, plan.ProfileId);
        Assert.True(plan.NeedsRuBypassFix);
        Assert.True(plan.NeedsDomainStrategyFix);
        Assert.True(plan.NeedsCategoryRuRule);
        Assert.True(plan.CanConsolidateDomains);
        // Both domain-only direct rules are reported as fragmented, in list order.
        Assert.Equal(["Мои сайты", "Ещё сайты"], plan.FragmentedRuleNames);
        // "domain:example.org" appears in both rules, giving 1 duplicate.
        Assert.Equal(1, plan.DuplicateDomainCount);
        // mysite.ru, shop.ru and news.ru make 3 ".ru" domains counted as redundant.
        Assert.Equal(3, plan.RedundantRuDomainCount);
        // The set has no per-application rules, so there are no apps to migrate.
        Assert.False(plan.CanMigrateApps);
    }
}
