/*
 * Checks RoutingSimpleView.QuickAdd on the default "except Russia" routing: input reduction,
 * placement and refusals.
 */
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public sealed class RoutingSimpleViewTests
{
    [Fact]
    public void QuickAddReducesAUrlToItsHostAndRefusesRepeatsAndNonSites()
    {
        var profile = DefaultRouting.ExceptRu();

        var added = RoutingSimpleView.QuickAdd(profile, "https://www.example.com:8443/page?x=1", "proxy");

        Assert.True(added.Added);
        Assert.Equal("example.com", added.Normalized);
        int at = profile.Rules.FindIndex(r => r.Domain?.Contains("domain:example.com") == true);
        Assert.Equal("proxy", profile.Rules[at].OutboundTag);
        // The new rule must sit before the last catch-all rule, or the catch-all would match
        // first.
        Assert.True(at < profile.Rules.FindLastIndex(r => r.IsCatchAll));

        // An IP goes into a rule without sites: the core matches a rule only when both lists do.
        Assert.True(RoutingSimpleView.QuickAdd(profile, "91.108.4.0/22", "proxy").Added);
        var ipRule = profile.Rules.Single(r => r.Ip?.Contains("91.108.4.0/22") == true);
        Assert.Equal(("proxy", null), (ipRule.OutboundTag, ipRule.Domain));
        // The domain rule stays without an Ip list, so the IP did not end up in the site rule.
        Assert.Null(profile.Rules.Single(r => r.Domain?.Contains("domain:example.com") == true).Ip);

        var again = RoutingSimpleView.QuickAdd(profile, "example.com", "proxy");
        Assert.False(again.Added);
        // A repeat is refused with a message containing "уже есть".
        Assert.Contains("уже есть", again.Message);

        int rules = profile.Rules.Count;
        Assert.False(RoutingSimpleView.QuickAdd(profile, "не сайт", "direct").Added);
        // Rejected input must leave the rule list unchanged.
        Assert.Equal(rules, profile.Rules.Count);
    }
}
