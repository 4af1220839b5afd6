using System.Text.Json.Nodes;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>
/// Compiles <see cref="RoutingProfile"/> rules into Xray <c>routing.rules</c> JSON. Pure.
/// </summary>
public static class RoutingPlan
{
    // Service-rule tags.
    public const string TagApi = "svc-api";
    public const string TagProbe = "svc-probe";
    public const string TagOwn = "svc-own";
    public const string TagDns = "svc-dns";
    public const string TagNoise = "svc-noise";
    public const string TagMulticast = "svc-mcast";
    public const string TagV6Local = "svc-v6-local";
    public const string TagV6Block = "svc-v6-block";
    public const string TagQuic = "svc-quic";
    public const string TagNcsi = "svc-ncsi";
    // DNS servers' own hostnames and IPs go direct, so queries to them don't loop back through the tunnel.
    public const string TagDnsDirectHost = "svc-dns-direct-host";
    public const string TagDnsDirect = "svc-dns-direct";
    // Everything else from the internal DNS inbound goes through the proxy.
    public const string TagDnsRemote = "svc-dns-remote";
    public const string TagGate = "gate";
    public const string TagGateRest = "gate-rest";
    public const string TagGateSelected = "gate-selected";
    public const string UserPrefix = "u-";

    /// <summary>Ranks a domain strategy: AsIs 0, IPOnDemand 2, anything else 1.</summary>
    public static int Rank(string strategy) => Sanitize.DomainStrategy(strategy) switch
    {
        "AsIs" => 0,
        "IPOnDemand" => 2,
        _ => 1,
    };

    /// <summary>Compiled routing: the rule array, the domainStrategy, the tags any rule references, and whether any
    /// user rule carries IPs that need resolution.</summary>
    public sealed record Plan(JsonArray Rules, string DomainStrategy, IReadOnlySet<string> OutboundTags, bool NeedsResolution);

    /// <summary>
    /// Rules are matched in order, so service rules come before user rules and a user rule never
    /// overrides them.
    /// </summary>
    public static Plan Build(RoutingProfile routing, AppSettings s, PinnedServers pinned,
        int apiPort, int probePort, List<string> warnings)
    {
        var rules = new JsonArray();
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // Every rule passes through here so it carries type and ruleTag, and its outboundTag joins
        // the tag set the plan reports. Each rule must therefore set a string outboundTag.
        void Add(string tag, JsonObject rule)
        {
            rule["type"] = "field";
            rule["ruleTag"] = tag;
            tags.Add((string)rule["outboundTag"]!);
            rules.Add(rule);
        }

        // A port of zero or below means that inbound is absent, so no rule is emitted for it.
        if (apiPort > 0) Add(TagApi, new() { ["inboundTag"] = new JsonArray("api"), ["outboundTag"] = "api" });
        if (probePort > 0) Add(TagProbe, new() { ["inboundTag"] = new JsonArray("probe"), ["outboundTag"] = "proxy" });

        // Port-53 traffic from the TUN inbound goes to the DNS outbound.
        if (s.Mode.UsesTun())
            Add(TagDns, new()
            {
                ["inboundTag"] = new JsonArray("tun"),
                ["port"] = "53",
                ["outboundTag"] = "dns-out",
            });

        // Self-leak close: our own helper/xray always direct.
        var ownList = new JsonArray("self/", "xray.exe");
        // The joiner process is exempted only in modes that run it.
        if (s.Mode.UsesJoiner()) ownList.Add("desktop-joiner.exe");
        Add(TagOwn, new() { ["process"] = ownList, ["outboundTag"] = "direct" });

        if (s.Mode.UsesTun())
        {
            // Background-protocol noise is blocked.
            Add(TagNoise, new() { ["network"] = "udp", ["port"] = "135,137-139,5353", ["outboundTag"] = "block" });
            // Multicast never enters the tunnel.
            Add(TagMulticast, new() { ["ip"] = new JsonArray("224.0.0.0/3", "ff00::/8"), ["outboundTag"] = "block" });
            // The local ranges must come before the ::/0 block. In the other order, loopback,
            // link-local and unique-local v6 would be blocked too.
            if (!s.TunIpv6)
            {
                // Without IPv6 in the tunnel, local v6 goes direct and all other v6 is blocked.
                Add(TagV6Local, new() { ["ip"] = new JsonArray("::1/128", "fe80::/10", "fc00::/7"), ["outboundTag"] = "direct" });
                Add(TagV6Block, new() { ["ip"] = new JsonArray("::/0"), ["outboundTag"] = "block" });
            }
        }

        if (s.BlockQuic) Add(TagQuic, new() { ["network"] = "udp", ["port"] = "443", ["outboundTag"] = "block" });

        // Windows connectivity probes: through the proxy in joiner mode, direct otherwise.
        Add(TagNcsi, new()
        {
            ["domain"] = new JsonArray("domain:msftconnecttest.com", "domain:msftncsi.com"),
            ["outboundTag"] = s.Mode.UsesJoiner() ? "proxy" : "direct",
        });

        // Joiner mode adds no direct DNS rules, so all internal DNS traffic falls through to the
        // proxy rule below.
        if (!s.Mode.UsesJoiner())
        {
            var dnsHosts = XrayConfigBuilder.DirectDnsHosts(s.DirectDns, s.BootstrapDns, s.RemoteDns);
            if (dnsHosts.Count > 0)
            {
                var domains = new JsonArray();
                // full: matches the exact hostname only, not its subdomains.
                foreach (var host in dnsHosts) domains.Add("full:" + host);
                Add(TagDnsDirectHost, new()
                {
                    ["inboundTag"] = new JsonArray("dns-internal"),
                    ["domain"] = domains,
                    ["outboundTag"] = "direct",
                });
            }
            var dnsIps = XrayConfigBuilder.DirectDnsIps(s.DirectDns, s.BootstrapDns, s.RemoteDns);
            if (dnsIps.Count > 0)
            {
                var ips = new JsonArray();
                foreach (var ip in dnsIps) ips.Add(ip);
                Add(TagDnsDirect, new()
                {
                    ["inboundTag"] = new JsonArray("dns-internal"),
                    ["ip"] = ips,
                    ["outboundTag"] = "direct",
                });
            }
        }

        // This is the catch-all for the internal DNS inbound. It must stay after the direct DNS
        // rules, or it would take their traffic.
        Add(TagDnsRemote, new() { ["inboundTag"] = new JsonArray("dns-internal"), ["outboundTag"] = "proxy" });

        // Only enabled rules and apps are passed in. Each rule's index is looked up in the full
        // rule list, with disabled rules included.
        var layers = AppGate.Apply(
            routing.Rules.Where(r => r.Enabled).ToList(),
            s.AppsMode,
            s.Apps.Where(a => a.Enabled).Select(a => a.File),
            r => routing.Rules.IndexOf(r));
        var needsResolution = false;
        foreach (var (rule, tag) in layers)
        {
            var node = XrayConfigBuilder.TranslateRule(rule, pinned, warnings);
            // A rule that translates to nothing is skipped and adds no tag.
            if (node == null) continue;
            Add(tag, node);
            // Only user rules set NeedsResolution. The IP lists in the service rules above never
            // do.
            if (node["ip"] != null) needsResolution = true;
        }

        var domainStrategy = Sanitize.DomainStrategy(routing.DomainStrategy);
        return new Plan(rules, domainStrategy, tags, needsResolution);
    }
}
