using System.Text;
using System.Text.Json.Nodes;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public class ConfigTests
{
    static ProfileItem Server() => LinkParser.ParseMany(
        "vless://11111111-2222-3333-4444-555555555555@vl.example.com:443?encryption=none&security=tls&sni=cdn.example.com&type=ws&path=%2Fws#G").Profiles[0];

    static JsonArray Arr(JsonNode? n) => n!.AsArray();

    [Fact]
    public void Build_SystemProxyMode_HasMixedInboundMainOutboundAndRulesEndingInCatchAll()
    {
        var s = new AppSettings { Mode = RunMode.SystemProxy, LocalPort = 20808 };

        var r = XrayConfigBuilder.Build(Server(), DefaultRouting.ExceptRu(), s);

        var inbounds = Arr(r.Config["inbounds"]);
        Assert.Equal(["mixed", "api", "probe"], inbounds.Select(i => (string)i!["tag"]!));
        Assert.Equal(20808, (int)inbounds[0]!["port"]!);
        Assert.Equal(r.ProbePort, (int)inbounds[2]!["port"]!);
        var main = Arr(r.Config["outbounds"])[0]!;
        Assert.Equal(("proxy", "vless"), ((string)main["tag"]!, (string)main["protocol"]!));
        Assert.Equal("vl.example.com", (string)main["settings"]!["vnext"]![0]!["address"]!);
        var rules = Arr(r.Config["routing"]!["rules"]);
        Assert.Equal("direct", (string)rules.First(x => x!["protocol"] is not null)!["outboundTag"]!);
        Assert.Equal(("0-65535", "proxy"), ((string)rules[^1]!["port"]!, (string)rules[^1]!["outboundTag"]!));

        var wg = new ProfileItem { Protocol = ProfileProtocol.Wireguard, Address = "2001:db8::1", Port = 51820 };
        var peer = Arr(XrayConfigBuilder.Build(wg, DefaultRouting.ExceptRu(), s).Config["outbounds"])[0]!["settings"]!["peers"]![0]!;
        Assert.Equal("[2001:db8::1]:51820", (string)peer["endpoint"]!);
    }

    [Fact]
    public void Build_TunMode_AddsTunInboundAndSendsTheCoreItselfDirect()
    {
        var s = new AppSettings { Mode = RunMode.Tun, TunName = "LuchTest", TunMtu = 1400 };

        var r = XrayConfigBuilder.Build(Server(), DefaultRouting.Everything(), s);

        var tun = Arr(r.Config["inbounds"]).Single(i => (string)i!["tag"]! == "tun")!;
        Assert.Equal(("LuchTest", 1400), ((string)tun["settings"]!["name"]!, (int)tun["settings"]!["MTU"]!));
        var own = Arr(r.Config["routing"]!["rules"]).First(x => x!["process"] is not null)!;
        Assert.Contains("xray.exe", Arr(own["process"]).Select(p => (string)p!));
        Assert.Equal("direct", (string)own["outboundTag"]!);
    }

    [Fact]
    public void Sanitize_ReducesWhatTheRuleEditorAcceptsAndRefusesTheRest()
    {
        Assert.Equal("domain:t.me", Sanitize.Domain("https://T.me/channel"));
        Assert.Equal("domain:google.com", Sanitize.Domain("*.google.com"));
        Assert.Equal("geosite:youtube", Sanitize.Domain("geosite:geosite:youtube"));
        Assert.Equal("", Sanitize.Domain("*"));
        Assert.Equal("10.0.0.0/8", Sanitize.Ip("10.0.0.0/8"));
        Assert.Equal("geoip:ru", Sanitize.Ip("GEOIP:RU"));
        Assert.Equal("", Sanitize.Ip("youtube.com"));
    }

    static byte[] Category(string name, string payload)
    {
        var inner = new List<byte> { 0x0A, (byte)name.Length };
        inner.AddRange(Encoding.UTF8.GetBytes(name));
        inner.Add(0x12);
        inner.Add((byte)payload.Length);
        inner.AddRange(Encoding.UTF8.GetBytes(payload));
        return [0x0A, (byte)inner.Count, .. inner];
    }

    [Fact]
    public void GeoDat_TrimKeepsWantedCategories_AndGeoGuardAllowsOnlyInstalledOnes()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "geo-" + Guid.NewGuid().ToString("N"))).FullName;
        var installed = Path.Combine(Paths.AssetsDir, "geosite.dat");
        Directory.CreateDirectory(Paths.AssetsDir);
        try
        {
            var source = Path.Combine(dir, "full.dat");
            File.WriteAllBytes(source, [.. Category("RU-BLOCKED", "a.example"), .. Category("ADS", "b.example"), .. Category("PRIVATE", "lan")]);

            var missing = GeoDat.Trim(source, installed, ["ru-blocked", "private", "nope"]);

            Assert.Equal(["nope"], missing);
            Assert.Equal(["PRIVATE", "RU-BLOCKED"], GeoDat.Categories(installed).Order());
            GeoGuard.Invalidate();
            var warnings = new List<string>();
            Assert.True(GeoGuard.Allows("geosite:ru-blocked"));
            Assert.False(GeoGuard.Allows("geosite:ads", warnings));
            Assert.Single(warnings);
            Assert.True(GeoGuard.Allows("domain:ads.example"));
        }
        finally
        {
            File.Delete(installed);
            GeoGuard.Invalidate();
            Directory.Delete(dir, true);
        }
    }
}
