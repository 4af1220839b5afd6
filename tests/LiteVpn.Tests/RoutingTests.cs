/*
 * Builds core configs with XrayConfigBuilder.Build and inspects the routing rules by their
 * ruleTag. The first test covers whitelist mode with a joiner port. The second covers rules pinned
 * to a specific server, including one whose server no longer exists.
 */
using System.Text.Json.Nodes;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public class RoutingTests
{
    /// <summary>
    /// Takes the first profile parsed from a share link. Parsing failures surface as an index
    /// exception.
    /// </summary>
    static ProfileItem Server(string link) => LinkParser.ParseMany(link).Profiles[0];

    static ProfileItem Vless() => Server(
        "vless://11111111-2222-3333-4444-555555555555@vl.example.com:443?encryption=none&security=tls&sni=cdn.example.com&type=ws&path=%2Fws#G");

    static List<JsonNode> Rules(XrayConfigBuilder.BuildResult r) => r.Config["routing"]!["rules"]!.AsArray().Select(x => x!).ToList();

    /// <summary>
    /// Single throws unless exactly one rule carries the tag, so duplicates fail the test too.
    /// </summary>
    static JsonNode Rule(XrayConfigBuilder.BuildResult r, string ruleTag) => Rules(r).Single(x => (string)x["ruleTag"]! == ruleTag);

    [Fact]
    public void WhitelistMode_LetsTheJoinerOutDirectAndSendsWindowsChecksAndAllDnsThroughTheCall()
    {
        var s = new AppSettings { Mode = RunMode.Whitelist };

        // A joiner port switches on the joiner-specific rules checked below.
        var r = XrayConfigBuilder.Build(Vless(), DefaultRouting.ExceptRu(), s, joinerPort: 1085);

        var own = Rule(r, RoutingPlan.TagOwn);
        Assert.Contains("desktop-joiner.exe", own["process"]!.AsArray().Select(p => (string)p!));
        Assert.Equal("direct", (string)own["outboundTag"]!);
        Assert.Equal("proxy", (string)Rule(r, RoutingPlan.TagNcsi)["outboundTag"]!);
        // No rule tag may start with TagDnsDirect, so DNS is not sent directly around the call.
        Assert.DoesNotContain(Rules(r), x => ((string)x["ruleTag"]!).StartsWith(RoutingPlan.TagDnsDirect));
        Assert.Contains(r.Config["inbounds"]!.AsArray(), i => (string)i!["tag"]! == "tun");
    }

    [Fact]
    public void RulePinnedToAnotherServerGetsItsOutbound_AVanishedOneFallsBackWithAWarning()
    {
        var active = Vless();
        var other = Server("trojan://secret@tr.example.com:8443#Trojan");
        var routing = DefaultRouting.Everything();
        // The pinned rules are inserted at positions 0 and 1, which become the ruleTags "u-0" and
        // "u-1" asserted below.
        routing.Rules.Insert(0, new RoutingRuleItem { Remarks = "Через Trojan", OutboundTag = OutboundTags.ForServer(other.Id), Domain = ["domain:example.org"] });
        routing.Rules.Insert(1, new RoutingRuleItem { Remarks = "Пропавший", OutboundTag = OutboundTags.ForServer("gone"), Domain = ["domain:example.net"] });

        // The server list includes the other server, so its outbound can be generated. "gone"
        // matches no server.
        var r = XrayConfigBuilder.Build(active, routing, new AppSettings(), [active, other]);

        var tag = OutboundTags.CoreTag(OutboundTags.ForServer(other.Id))!;
        var outbound = r.Config["outbounds"]!.AsArray().Single(o => (string)o!["tag"]! == tag)!;
        Assert.Equal("tr.example.com", (string)outbound["settings"]!["servers"]![0]!["address"]!);
        // The pinned rule points at the other server's own outbound, found through CoreTag.
        Assert.Equal(tag, (string)Rule(r, "u-0")["outboundTag"]!);
        // A rule pinned to a missing server falls back to "proxy", and the warning names the rule.
        Assert.Equal("proxy", (string)Rule(r, "u-1")["outboundTag"]!);
        Assert.Contains(r.Warnings, w => w.Contains("«Пропавший»"));
    }
}
