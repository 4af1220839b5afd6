/*
 * Assembles the JSON configuration for the proxy core from one server profile, a routing profile
 * and app settings, and can also rebuild only the routing plan, the pinned-server outbounds and
 * the DNS block for an instance that is already running. Build picks local API and probe ports,
 * resolves pinned servers from other profiles, has RoutingPlan turn the rules into core rules,
 * then fills the log, DNS, inbound, outbound and routing sections. The DNS section does the most
 * work. It scans enabled direct rules to decide which domains resolve through the direct server,
 * adds remote overrides for tunnelled domains that the direct list would otherwise catch, pins
 * resolver hostnames statically, and picks a tunnel fallback resolver that differs from the direct
 * and bootstrap ones. Warnings from every stage go into one list that is returned with the result.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteVpn.Models;

namespace LiteVpn.Core;

public static class XrayConfigBuilder
{
    /// <summary>
    /// Inbound tags that routing rules and the stats API refer to; the API tag is used both for the
    /// API inbound and for the api block's own tag.
    /// </summary>
    public const string TunInboundTag = "tun";
    public const string MixedInboundTag = "mixed";
    public const string ApiInboundTag = "api";
    public const string ProbeInboundTag = "probe";
    public const string DnsTag = "dns-internal";
    /// <summary>
    /// Connections to the probe inbound are forwarded to this host and port over TCP.
    /// </summary>
    public const string ProbeHost = "www.gstatic.com";
    public const int ProbeTargetPort = 80;

    /// <summary>
    /// ApiPort is 0 when stats are disabled; the caller keeps both ports so it can pass them back
    /// to BuildLive for a running core.
    /// </summary>
    public sealed record BuildResult(
        JsonObject Config,
        int ApiPort,
        int ProbePort,
        RoutingPlan.Plan Plan,
        List<string> Warnings);

    /// <summary>
    /// allProfiles lets pinned rules point at servers from other profiles; joinerPort is read only
    /// when the mode uses the joiner, where the main outbound becomes a local SOCKS hop to that
    /// port.
    /// </summary>
    public static BuildResult Build(
        ProfileItem profile,
        RoutingProfile routing,
        AppSettings s,
        IReadOnlyCollection<ProfileItem>? allProfiles = null,
        int joinerPort = 0)
    {
        var warnings = new List<string>();
        // Port hints are offsets from the local proxy port, for example LocalPort 10808 gives an
        // API hint of 10908 and a probe hint of 10958; with stats off the API port stays 0 and no
        // API inbound is emitted.
        var apiPort = s.EnableStats ? FreePort.Pick(s.LocalPort + 100) : 0;
        var probePort = FreePort.Pick(s.LocalPort + 150);
        // If both picks land on the same port, the probe picks again from the next number so the
        // two local dokodemo inbounds do not collide.
        if (probePort == apiPort)
            probePort = FreePort.Pick(probePort + 1);

        // Pinned servers are resolved once and shared by the plan, the DNS block and the
        // outbounds, so rule targets and outbound tags agree.
        var pinned = PinnedServers.Resolve(routing, profile, allProfiles, warnings);
        var plan = RoutingPlan.Build(routing, s, pinned, apiPort, probePort, warnings);
        // Outside TUN mode the subnet is a default tuple; BuildInbounds reads it only under the
        // same UsesTun check.
        var tunSubnet = s.Mode.UsesTun() ? TunSubnet.Pick() : default;
        var config = new JsonObject
        {
            ["log"] = BuildLog(s),
            ["dns"] = BuildDns(routing, profile, s, pinned),
            ["inbounds"] = BuildInbounds(s, tunSubnet, apiPort, probePort),
            ["outbounds"] = BuildOutbounds(profile, pinned, s, joinerPort, warnings),
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = plan.DomainStrategy,
                ["rules"] = plan.Rules
            }
        };

        // Stats add three sections together: an empty stats object, the API services bound to the
        // API inbound tag, and a system policy that counts uplink and downlink per outbound.
        if (s.EnableStats)
        {
            config["stats"] = new JsonObject();
            config["api"] = new JsonObject
            {
                ["tag"] = ApiInboundTag,
                ["services"] = new JsonArray("StatsService", "RoutingService", "HandlerService")
            };
            config["policy"] = new JsonObject
            {
                ["system"] = new JsonObject
                {
                    ["statsOutboundUplink"] = true,
                    ["statsOutboundDownlink"] = true
                }
            };
        }

        return new BuildResult(config, apiPort, probePort, plan, warnings);
    }

    /// <summary>
    /// Компоненты живого конфига: правила, дополнительные outbound'ы закреплённых серверов и DNS-блок.
    /// </summary>
    public sealed record LiveRouting(
        RoutingPlan.Plan Plan,
        JsonArray ExtraOutbounds,
        string DnsJson,
        List<string> Warnings);

    /// <summary>
    /// Runs the same pinned-server, plan and DNS steps as Build, but reuses the ports already
    /// allocated for the running core and returns only the pieces that change: the DNS block
    /// serialized to a string and outbounds for pinned servers, without the main, direct, block or
    /// dns-out outbounds.
    /// </summary>
    public static LiveRouting BuildLive(
        ProfileItem active,
        RoutingProfile routing,
        AppSettings s,
        IReadOnlyCollection<ProfileItem> allProfiles,
        int apiPort,
        int probePort)
    {
        var warnings = new List<string>();
        var pinned = PinnedServers.Resolve(routing, active, allProfiles, warnings);
        var plan = RoutingPlan.Build(routing, s, pinned, apiPort, probePort, warnings);
        var dnsJson = BuildDns(routing, active, s, pinned).ToJsonString();
        var extras = new JsonArray();
        foreach (var extra in pinned.Extra)
        {
            var node = OutboundFactory.Build(extra.Profile, s, warnings);
            // The factory's tag is replaced by the pinned server's core tag so rules resolved
            // through PinnedServers point at this outbound.
            node["tag"] = extra.CoreTag;
            extras.Add(node);
        }
        return new LiveRouting(plan, extras, dnsJson, warnings);
    }

    /// <summary>
    /// DebugTrace forces debug whatever LogLevel says; an unlisted LogLevel value falls back to
    /// warning.
    /// </summary>
    private static JsonObject BuildLog(AppSettings s) => new()
    {
        ["loglevel"] = s.DebugTrace ? "debug" : s.LogLevel switch
        {
            LogLevel.None => "none",
            LogLevel.Error => "error",
            LogLevel.Warning => "warning",
            LogLevel.Info => "info",
            LogLevel.Debug => "debug",
            _ => "warning"
        }
    };

    /// <summary>
    /// Builds the server list in a fixed order: a bootstrap server for hostnames that are not
    /// pinned, remote overrides for tunnelled domains, the direct server with its domain list, the
    /// plain remote server, and a tunnel fallback. Each server limited to domains is marked
    /// skipFallback. pinned may be null, in which case only the main profile's address is
    /// considered for bootstrap.
    /// </summary>
    public static JsonObject BuildDns(RoutingProfile routing, ProfileItem profile, AppSettings s,
        PinnedServers? pinned = null)
    {
        var servers = new JsonArray();
        var joiner = s.Mode.UsesJoiner();
        // In joiner mode the direct-scope analysis is skipped, so both flags are empty, no
        // override server is added, and the bootstrap and direct servers are left out too; only
        // remote and the fallback remain.
        var (hasBroadRu, explicitDirect) = !joiner
            ? AnalyzeDirectDnsScope(routing)
            : (hasBroadRu: false, explicitDirect: []);
        var hasDirectTokens = hasBroadRu || explicitDirect.Count > 0;

        // Null settings become empty strings, and an empty spec means that server is simply not
        // added.
        var remote = (s.RemoteDns ?? "").Trim();
        var direct = (s.DirectDns ?? "").Trim();
        var bootstrap = (s.BootstrapDns ?? "").Trim();

        // Хосты, упомянутые в спецификатах DNS-серверов, зашиваются статически —
        // иначе нужен системный резолвер ДО старта туннеля, куда он не ходит.
        var hosts = BuildDnsHosts(remote, direct);
        // The bootstrap server gets exact full: matches only for names not pinned in hosts and not
        // IP literals: the hosts of the remote and direct specs, the profile address and every
        // pinned server address.
        if (!joiner && bootstrap.Length > 0)
        {
            var bootstrapHosts = CollectBootstrapHosts(remote, direct, profile, pinned, hosts);
            if (bootstrapHosts.Count > 0)
            {
                var domains = new JsonArray();
                foreach (var host in bootstrapHosts)
                    domains.Add($"full:{host}");
                servers.Add(new JsonObject { ["address"] = bootstrap, ["domains"] = domains, ["skipFallback"] = true });
            }
        }

        // Overrides need a direct scope plus both direct and remote servers; they send tunnelled
        // domains that overlap the direct list to the remote server, and they are added before the
        // direct server.
        if (hasDirectTokens && direct.Length > 0 && remote.Length > 0)
        {
            var proxiedRu = CollectProxiedRuOverrides(routing, hasBroadRu, explicitDirect);
            if (proxiedRu.Count > 0)
            {
                var domains = new JsonArray();
                foreach (var token in proxiedRu)
                    domains.Add(token);
                servers.Add(new JsonObject { ["address"] = remote, ["domains"] = domains, ["skipFallback"] = true });
            }
        }

        // The direct server is added whenever a direct spec exists, even with no direct rules;
        // then its domain list holds only the two connectivity-check domains appended below.
        if (!joiner && direct.Length > 0)
        {
            var directDomains = new JsonArray();
            // Deduplicates because explicit tokens can repeat a broad set, for example
            // geosite:category-ru is both in the broad list and in explicitDirect when a rule
            // names it.
            var added = new HashSet<string>(StringComparer.Ordinal);
            void AddDirectDomain(string token)
            {
                if (added.Add(token))
                    directDomains.Add(token);
            }

            if (hasBroadRu)
            {
                AddDirectDomain("geosite:category-ru");
                AddDirectDomain("geosite:ru-available-only-inside");
                AddDirectDomain("geosite:category-gov-ru");
                AddDirectDomain("geosite:category-bank-ru");
            }

            foreach (var token in explicitDirect)
                AddDirectDomain(token);

            AddDirectDomain("domain:msftconnecttest.com");
            AddDirectDomain("domain:msftncsi.com");

            servers.Add(new JsonObject { ["address"] = direct, ["domains"] = directDomains, ["skipFallback"] = true });
        }

        // Remote is added as a bare address with no domain list, so it serves queries that no
        // domain-limited server claims.
        if (remote.Length > 0)
            servers.Add(remote);

        var fallback = PickTunnelFallbackDns(direct, bootstrap);
        if (!remote.Equals(fallback, StringComparison.OrdinalIgnoreCase))
            servers.Add(fallback);

        // queryStrategy follows TunIpv6, the same choice the direct outbound uses for its sockopt
        // domainStrategy.
        return new JsonObject
        {
            ["tag"] = DnsTag,
            ["servers"] = servers,
            ["queryStrategy"] = s.TunIpv6 ? "UseIP" : "UseIPv4",
            ["disableFallbackIfMatch"] = true,
            ["hosts"] = hosts
        };
    }

    /// <summary>
    /// Runs the direct-scope analysis regardless of mode and reports whether any enabled direct
    /// rule makes it broad or contributes at least one domain token.
    /// </summary>
    public static bool HasRuDirectRules(RoutingProfile routing)
    {
        var (broad, explicitDirect) = AnalyzeDirectDnsScope(routing);
        return broad || explicitDirect.Count > 0;
    }

    /// <summary>
    /// Проходит включённые прямые правила без процессов и собирает доменные токены для direct-DNS;
    /// catch-all, geoip:ru или geosite:category-ru включают широкий RU-набор.
    /// </summary>
    private static (bool BroadRu, List<string> ExplicitDirect) AnalyzeDirectDnsScope(RoutingProfile routing)
    {
        // Rules are read in order, and the first occurrence of a token fixes its position in the
        // returned list.
        var broadRu = false;
        var explicitDirect = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var rule in routing.Rules.Where(r => r.Enabled))
        {
            // Only rules whose sanitized outbound is direct count.
            if (Sanitize.OutboundTag(rule.OutboundTag) != "direct")
                continue;
            // Rules limited to processes are left out, so their domains keep resolving through the
            // remote server.
            if (rule.Process is { Count: > 0 })
                continue;
            // A non-empty catch-all direct rule turns on the broad set, and its own domains are
            // not collected.
            if (!rule.IsEmpty && rule.IsCatchAll)
            {
                broadRu = true;
                continue;
            }
            // geoip:ru turns on the broad set but does not stop the loop, so domains in the same
            // rule are still collected.
            if (rule.Ip is { Count: > 0 } && rule.Ip.Any(ip => Sanitize.Ip(ip)
                .Equals("geoip:ru", StringComparison.OrdinalIgnoreCase)))
                broadRu = true;
            if (rule.Domain is not { Count: > 0 })
                continue;

            foreach (var raw in rule.Domain)
            {
                var token = Sanitize.Domain(raw);
                // Tokens that sanitize to empty or that GeoGuard rejects never reach the DNS list.
                if (token.Length == 0 || !GeoGuard.Allows(token))
                    continue;
                // geosite:private is dropped, and the two connectivity-check domains are skipped
                // because BuildDns always appends them itself.
                if (token is "geosite:private" or "domain:msftconnecttest.com" or "domain:msftncsi.com")
                    continue;
                // geosite:category-ru both sets the broad flag and stays in the explicit list;
                // BuildDns deduplicates it.
                if (token == "geosite:category-ru")
                    broadRu = true;
                if (seen.Add(token))
                    explicitDirect.Add(token);
            }
        }

        return (broadRu, explicitDirect);
    }

    /// <summary>
    /// Домены, которые правила направляют в туннель, но которые иначе перекрыл бы блок direct-DNS.
    /// </summary>
    private static List<string> CollectProxiedRuOverrides(
        RoutingProfile routing,
        bool broadRu,
        IReadOnlyCollection<string> explicitDirectDomains)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in routing.Rules.Where(r => r.Enabled))
        {
            if (Sanitize.OutboundTag(rule.OutboundTag) == "direct")
            {
                // A non-empty catch-all direct rule also makes the analysis broad, so this break
                // applies in either scope.
                if (!rule.IsEmpty && rule.IsCatchAll)
                    break;
                if (!broadRu)
                    continue;          // узкий direct не затеняет tunnel-домены
                if (rule.Domain is not { Count: > 0 })
                    continue;
                if (!rule.Domain.Any(d => Sanitize.Domain(d) == "geosite:category-ru"))
                    continue;
                break;                 // полный category-ru обрывает анализ
            }
            // Only rules that AppGate.ToTunnel accepts and that are not limited to processes can
            // produce overrides.
            if (!AppGate.ToTunnel(rule) || rule.Process is { Count: > 0 })
                continue;
            if (rule.Domain is not { Count: > 0 })
                continue;
            foreach (var raw in rule.Domain)
            {
                var token = Sanitize.Domain(raw);
                if (token.Length == 0 || !GeoGuard.Allows(token))
                    continue;
                // In broad scope any pattern token or any name under a listed TLD counts; in
                // narrow scope the token is compared with the explicit direct tokens. For example,
                // broad scope with a tunnelled domain:shop.ru collects that token.
                var overlaps = broadRu
                    ? MayOverlapRuDns(token)
                    : MayOverlapExplicitDirect(token, explicitDirectDomains);
                if (!overlaps)
                    continue;
                if (seen.Add(token))
                    result.Add(token);
            }
        }
        return result;
    }

    /// <summary>Грубая проверка перекрытия туннельного токена с явными direct-доменами.</summary>
    private static bool MayOverlapExplicitDirect(string proxiedToken, IReadOnlyCollection<string> directTokens)
    {
        if (directTokens.Count == 0)
            return false;
        // Contains here is an exact, case-sensitive token match; the later body checks ignore
        // case.
        if (directTokens.Contains(proxiedToken))
            return true;
        if (proxiedToken.StartsWith("geosite:", StringComparison.Ordinal)
            || proxiedToken.StartsWith("keyword:", StringComparison.Ordinal)
            || proxiedToken.StartsWith("regexp:", StringComparison.Ordinal)
            || proxiedToken.StartsWith("ext:", StringComparison.Ordinal))
            return true;
        if (directTokens.Any(d =>
                d.StartsWith("geosite:", StringComparison.Ordinal)
                || d.StartsWith("keyword:", StringComparison.Ordinal)
                || d.StartsWith("regexp:", StringComparison.Ordinal)
                || d.StartsWith("ext:", StringComparison.Ordinal)))
            return true;

        // A token that is neither domain: nor full: and is not a pattern, such as a bare name, is
        // treated as non-overlapping.
        var proxiedBody = StripDomainPrefix(proxiedToken);
        if (proxiedBody is null)
            return false;
        foreach (var directToken in directTokens)
        {
            var directBody = StripDomainPrefix(directToken);
            if (directBody is null)
                continue;
            if (proxiedBody.Equals(directBody, StringComparison.OrdinalIgnoreCase))
                return true;
            if (proxiedBody.EndsWith("." + directBody, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the name after a domain: or full: prefix and null for every other kind of token,
    /// including bare names.
    /// </summary>
    private static string? StripDomainPrefix(string token)
    {
        if (token.StartsWith("domain:", StringComparison.Ordinal))
            return token[7..];
        if (token.StartsWith("full:", StringComparison.Ordinal))
            return token[5..];
        return null;
    }

    /// <summary>
    /// Pattern tokens always count as overlapping the broad RU set, because their reach cannot be
    /// checked; plain names count only under one of the listed TLDs.
    /// </summary>
    private static bool MayOverlapRuDns(string token) =>
        token.StartsWith("geosite:", StringComparison.Ordinal)
        || token.StartsWith("keyword:", StringComparison.Ordinal)
        || token.StartsWith("regexp:", StringComparison.Ordinal)
        || token.StartsWith("ext:", StringComparison.Ordinal)
        || IsRuTldToken(token);

    /// <summary>
    /// Matches a whole label: "domain:shop.ru" and "domain:ru" match, but "domain:guru" does not,
    /// because only an exact body or a ".tld" suffix is accepted.
    /// </summary>
    private static bool IsRuTldToken(string token)
    {
        var body = StripDomainPrefix(token);
        if (body is null)
            return false;
        foreach (var tld in new[] { "ru", "su", "рф", "xn--p1ai", "рус", "xn--p1acf", "moscow", "москва", "xn--80adxhks", "tatar", "дети", "xn--d1acj3b" })
        {
            if (body.Equals(tld, StringComparison.OrdinalIgnoreCase))
                return true;
            if (body.EndsWith("." + tld, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Хосты, которые упомянуты в спецификатах DNS-серверов, зашиваются статически:
    /// иначе для их разрешения нужен системный резолвер ДО старта туннеля, куда он не ходит.
    /// </summary>
    private static JsonObject BuildDnsHosts(string remote, string direct)
    {
        var hosts = new JsonObject();
        // A host is pinned when its name appears anywhere in the remote or direct spec, as a
        // case-insensitive substring; the bootstrap spec is not checked.
        void PinIfMentioned(string host, params string[] ips)
        {
            if (MentionsHost(remote, host) || MentionsHost(direct, host))
                hosts[host] = new JsonArray(ips.Select(ip => (JsonNode?)ip).ToArray());
        }

        PinIfMentioned("cloudflare-dns.com", "1.1.1.1", "1.0.0.1");
        PinIfMentioned("dns.google", "8.8.8.8", "8.8.4.4");
        PinIfMentioned("dns.quad9.net", "9.9.9.9", "149.112.112.112");
        PinIfMentioned("common.dot.dns.yandex.net", "77.88.8.8", "77.88.8.1");
        // This entry is added unconditionally, whatever the specs are.
        hosts["dns.msftncsi.com"] = new JsonArray("131.107.255.255");
        return hosts;
    }

    private static bool MentionsHost(string spec, string host)
        => spec.Contains(host, StringComparison.OrdinalIgnoreCase);

    /// <summary>IP-адреса, под которыми может маскироваться спецификация DNS-сервера — литерал и известные зашитые хосты.</summary>
    private static HashSet<string> CandidateSpecIps(string spec)
    {
        var ips = new HashSet<string>(StringComparer.Ordinal);
        var trimmed = (spec ?? "").Trim();
        if (trimmed.Length == 0)
            return ips;

        var literal = TryExtractDnsIp(trimmed);
        if (literal is not null)
            ips.Add(literal);

        if (MentionsHost(trimmed, "cloudflare-dns.com"))
        {
            ips.Add("1.1.1.1");
            ips.Add("1.0.0.1");
        }
        if (MentionsHost(trimmed, "dns.google"))
        {
            ips.Add("8.8.8.8");
            ips.Add("8.8.4.4");
        }
        if (MentionsHost(trimmed, "dns.quad9.net"))
        {
            ips.Add("9.9.9.9");
            ips.Add("149.112.112.112");
        }
        if (MentionsHost(trimmed, "common.dot.dns.yandex.net"))
        {
            ips.Add("77.88.8.8");
            ips.Add("77.88.8.1");
        }
        return ips;
    }

    /// <summary>
    /// Запасной DNS через туннель: 1.1.1.1, а если он уже занят direct/bootstrap-серверами — 8.8.8.8 или 9.9.9.9.
    /// </summary>
    private static string PickTunnelFallbackDns(string direct, string bootstrap)
    {
        var used = CandidateSpecIps(direct);
        used.UnionWith(CandidateSpecIps(bootstrap));
        if (used.Contains("1.1.1.1"))
            return used.Contains("8.8.8.8") ? "tcp://9.9.9.9" : "tcp://8.8.8.8";
        return "tcp://1.1.1.1";
    }

    private static List<string> CollectBootstrapHosts(
        string remote,
        string direct,
        ProfileItem? profile,
        PinnedServers? pinned,
        JsonObject hosts)
    {
        // A SortedSet keeps the names unique and in ordinal order, so the bootstrap domain list is
        // stable between builds.
        var found = new SortedSet<string>(StringComparer.Ordinal);
        void AddUnresolvedHost(string? host)
        {
            if (string.IsNullOrEmpty(host))
                return;
            // Normalizes before checking: "Example.COM." becomes "example.com", and "[::1]"
            // becomes "::1", which then parses as an IP and is skipped.
            var h = host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            if (h.Length == 0 || h == "localhost" || IPAddress.TryParse(h, out _))
                return;
            // Names already pinned in the static hosts need no bootstrap lookup.
            if (!hosts.ContainsKey(h))
                found.Add(h);
        }

        AddUnresolvedHost(TryExtractDnsHost(remote));
        AddUnresolvedHost(TryExtractDnsHost(direct));
        AddUnresolvedHost(profile?.Address);
        if (pinned is not null)
        {
            foreach (var extra in pinned.Extra)
                AddUnresolvedHost(extra.Profile.Address);
        }

        return found.ToList();
    }

    internal static string? TryExtractDnsIp(string spec)
    {
        var t = (spec ?? "").Trim();
        if (t.Length == 0)
            return null;
        if (IPAddress.TryParse(t, out var ip))
            return ip.ToString();
        if (Uri.TryCreate(t, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host.Trim('[', ']'), out var uriIp))
            return uriIp.ToString();
        return null;
    }

    /// <summary>
    /// Returns a lowercase hostname only from an absolute URI with a non-IP host; a bare IP, a URI
    /// with an IP host, and a bare name with no scheme such as "dns.google" all give null.
    /// </summary>
    internal static string? TryExtractDnsHost(string spec)
    {
        var t = (spec ?? "").Trim();
        if (t.Length == 0 || IPAddress.TryParse(t, out _))
            return null;
        if (Uri.TryCreate(t, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            var h = uri.Host.Trim('[', ']').ToLowerInvariant();
            return IPAddress.TryParse(h, out _) ? null : h;
        }
        return null;
    }

    /// <summary>
    /// Хосты direct/bootstrap DNS-серверов, кроме совпадающего с хостом удалённого DNS.
    /// </summary>
    internal static List<string> DirectDnsHosts(string directSpec, string bootstrapSpec, string remoteSpec)
    {
        // Compared ignoring case with the remote host, and the list keeps direct before bootstrap,
        // with each host appearing once.
        var remoteHost = TryExtractDnsHost(remoteSpec);
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in new[] { directSpec, bootstrapSpec })
        {
            var host = TryExtractDnsHost(spec);
            if (host is null || string.Equals(host, remoteHost, StringComparison.OrdinalIgnoreCase))
                continue;
            if (seen.Add(host))
                list.Add(host);
        }
        return list;
    }

    /// <summary>
    /// Литеральные IP и адреса известных хостов direct/bootstrap DNS-серверов, кроме тех,
    /// что уже идут туннельным путём (см. RemoteDnsIps).
    /// </summary>
    internal static List<string> DirectDnsIps(string directSpec, string bootstrapSpec, string remoteSpec)
    {
        var remoteIps = RemoteDnsIps(remoteSpec, directSpec, bootstrapSpec);
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in new[] { directSpec, bootstrapSpec })
        {
            foreach (var ip in CandidateSpecIps(spec))
            {
                if (remoteIps.Contains(ip))
                    continue;
                if (seen.Add(ip))
                    list.Add(ip);
            }
        }
        return list;
    }

    /// <summary>
    /// IP, под которыми доступен удалённый DNS: литерал, известные хосты и запасной сервер из PickTunnelFallbackDns.
    /// </summary>
    internal static HashSet<string> RemoteDnsIps(string remoteSpec, string directSpec, string bootstrapSpec)
    {
        var remoteIps = CandidateSpecIps(remoteSpec);
        // The direct and bootstrap specs are trimmed the same way BuildDns trims them, so this
        // fallback matches the one placed in the DNS block.
        var fallback = PickTunnelFallbackDns((directSpec ?? "").Trim(), (bootstrapSpec ?? "").Trim());
        var fallbackIp = TryExtractDnsIp(fallback);
        if (fallbackIp is not null)
            remoteIps.Add(fallbackIp);
        return remoteIps;
    }

    private static JsonArray BuildInbounds(AppSettings s, (string Gateway, string Server, string Cidr) tunSubnet, int apiPort, int probePort)
    {
        var inbounds = new JsonArray();

        // The mixed inbound is always emitted first; AllowLan switches it from loopback to all
        // interfaces, and it accepts unauthenticated clients and UDP.
        var mixed = new JsonObject
        {
            ["tag"] = MixedInboundTag,
            ["listen"] = s.AllowLan ? "0.0.0.0" : "127.0.0.1",
            ["port"] = s.LocalPort,
            ["protocol"] = "mixed",
            ["settings"] = new JsonObject
            {
                ["auth"] = "noauth",
                ["udp"] = true
            }
        };
        if (s.EnableSniffing)
            mixed["sniffing"] = BuildSniffing(s);
        inbounds.Add(mixed);

        if (s.Mode.UsesTun())
        {
            // gateway передаётся массивом.
            var autoRouting = Socket.OSSupportsIPv6
                ? new JsonArray("0.0.0.0/0", "::/0")
                : new JsonArray("0.0.0.0/0");
            var tun = new JsonObject
            {
                ["tag"] = TunInboundTag,
                ["protocol"] = "tun",
                ["settings"] = new JsonObject
                {
                    ["name"] = s.TunName,
                    ["desc"] = "Luch",
                    ["MTU"] = s.TunMtu,
                    ["gateway"] = new JsonArray(tunSubnet.Cidr),
                    ["autoSystemRoutingTable"] = autoRouting,
                    ["autoOutboundsInterface"] = "auto",
                    ["dns"] = new JsonArray(tunSubnet.Server)
                }
            };
            // The DNS leak block is an optional addition to the TUN settings.
            if (s.BlockDnsLeak)
                tun["settings"]!["autoSystemWfpBlockLeak"] = new JsonArray("dns");
            if (s.EnableSniffing)
                tun["sniffing"] = BuildSniffing(s);
            inbounds.Add(tun);
        }

        if (apiPort > 0)
        {
            // The API inbound is loopback only and carries the same tag as the api block, so the
            // core serves its API services on this port.
            inbounds.Add(new JsonObject
            {
                ["tag"] = ApiInboundTag,
                ["listen"] = "127.0.0.1",
                ["port"] = apiPort,
                ["protocol"] = "dokodemo-door",
                ["settings"] = new JsonObject { ["address"] = "127.0.0.1" }
            });
        }

        if (probePort > 0)
        {
            // A local client connecting to the probe port is carried by the core to ProbeHost on
            // ProbeTargetPort over TCP.
            inbounds.Add(new JsonObject
            {
                ["tag"] = ProbeInboundTag,
                ["listen"] = "127.0.0.1",
                ["port"] = probePort,
                ["protocol"] = "dokodemo-door",
                ["settings"] = new JsonObject
                {
                    ["address"] = ProbeHost,
                    ["port"] = ProbeTargetPort,
                    ["network"] = "tcp"
                }
            });
        }

        return inbounds;
    }

    /// <summary>
    /// The mixed and TUN inbounds share these settings; routeOnly comes from SniffRouteOnly.
    /// </summary>
    private static JsonObject BuildSniffing(AppSettings s) => new()
    {
        ["enabled"] = true,
        ["destOverride"] = new JsonArray("http", "tls", "quic"),
        ["routeOnly"] = s.SniffRouteOnly
    };

    /// <summary>
    /// Outbound order is fixed: the main outbound first, then pinned servers under their core tags,
    /// then direct, block and dns-out. In joiner mode the main outbound is the local SOCKS hop, but
    /// pinned servers are still built from their profiles.
    /// </summary>
    private static JsonArray BuildOutbounds(ProfileItem p, PinnedServers pinned, AppSettings s, int joinerPort, List<string> warnings)
    {
        JsonObject main = s.Mode.UsesJoiner() ? BuildJoinerOutbound(joinerPort) : OutboundFactory.Build(p, s, warnings);

        var direct = new JsonObject
        {
            ["tag"] = "direct",
            ["protocol"] = "freedom",
            ["settings"] = new JsonObject(),
            ["streamSettings"] = new JsonObject
            {
                ["sockopt"] = new JsonObject { ["domainStrategy"] = s.TunIpv6 ? "UseIP" : "UseIPv4" }
            }
        };
        // Fragment settings are added only to the direct freedom outbound and split the TLS hello
        // into 100-200 byte pieces with 10-20 ms gaps.
        if (s.EnableFragment)
        {
            direct["settings"]!["fragment"] = new JsonObject
            {
                ["packets"] = "tlshello",
                ["length"] = "100-200",
                ["interval"] = "10-20"
            };
        }

        var outbounds = new JsonArray { main };
        // Избранное из других профилей: собственный исходящий с его адресом
        foreach (var extra in pinned.Extra)
        {
            var node = OutboundFactory.Build(extra.Profile, s, warnings);
            node["tag"] = extra.CoreTag;
            outbounds.Add(node);
        }
        outbounds.Add(direct);
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
        outbounds.Add(BuildDnsOutbound());
        return outbounds;
    }

    internal static JsonObject BuildDnsOutbound() => new()
    {
        ["tag"] = "dns-out",
        ["protocol"] = "dns",
        ["streamSettings"] = new JsonObject
        {
            ["sockopt"] = new JsonObject { ["dialerProxy"] = "proxy" }
        },
        ["settings"] = new JsonObject
        {
            ["address"] = "1.1.1.1",
            ["port"] = 53,
            ["network"] = "tcp",
            // qType 64/65 (SVCB/HTTPS) получают пустой ответ с rCode=0
            ["rules"] = new JsonArray
            {
                new JsonObject { ["qType"] = "1,28", ["action"] = "hijack" },
                new JsonObject { ["qType"] = "64-65", ["action"] = "return", ["rCode"] = 0 },
                new JsonObject { ["qType"] = "2,5,6,12,15,16,33,257", ["action"] = "direct" }
            }
        }
    };

    /// <summary>
    /// Sends all main traffic from loopback to a SOCKS listener on joinerPort; the "proxy" tag is
    /// the one dns-out dials through.
    /// </summary>
    private static JsonObject BuildJoinerOutbound(int joinerPort) => new()
    {
        ["tag"] = "proxy",
        ["protocol"] = "socks",
        ["sendThrough"] = "127.0.0.1",
        ["settings"] = new JsonObject
        {
            ["servers"] = new JsonArray(new JsonObject { ["address"] = "127.0.0.1", ["port"] = joinerPort })
        }
    };

    /// <summary>
    /// Sanitizes every condition list, drops empty or rejected values, and attaches a field only
    /// when something survives. Server tags are replaced by the pinned server's core tag. If no
    /// condition remains, a warning naming the rule (or "без имени") is added and null is returned,
    /// so callers must drop null results; for example, a rule whose only domain GeoGuard rejects
    /// ends up here.
    /// </summary>
    internal static JsonObject TranslateRule(RoutingRuleItem r, PinnedServers pinned, List<string> warnings)
    {
        var rule = new JsonObject();
        var tag = Sanitize.OutboundTag(r.OutboundTag);
        rule["type"] = "field";
        rule["outboundTag"] = OutboundTags.IsServer(tag) ? pinned.Resolve(tag) : tag;
        var hasCond = false;
        if (r.Domain is { Count: > 0 })
        {
            var arr = new JsonArray();
            foreach (var v in r.Domain.Select(Sanitize.Domain).Where(d => d.Length > 0 && GeoGuard.Allows(d, warnings)))
                arr.Add(v);
            if (arr.Count > 0) { rule["domain"] = arr; hasCond = true; }
        }
        if (r.Ip is { Count: > 0 })
        {
            var arr = new JsonArray();
            foreach (var v in r.Ip.Select(Sanitize.Ip).Where(v => v.Length > 0 && GeoGuard.Allows(v, warnings)))
                arr.Add(v);
            if (arr.Count > 0) { rule["ip"] = arr; hasCond = true; }
        }
        if (r.Process is { Count: > 0 })
        {
            // AppGate.Names отбирает допустимые имена процессов.
            var arr = new JsonArray();
            foreach (var v in AppGate.Names(r.Process))
                arr.Add(v);
            if (arr.Count > 0) { rule["process"] = arr; hasCond = true; }
        }
        if (r.Protocol is { Count: > 0 })
        {
            var arr = new JsonArray();
            // Protocol and inbound tag values are only trimmed, not validated.
            foreach (var v in r.Protocol.Select(p => p.Trim()).Where(p => p.Length > 0))
                arr.Add(v);
            if (arr.Count > 0) { rule["protocol"] = arr; hasCond = true; }
        }
        if (r.InboundTag is { Count: > 0 })
        {
            // Входящий тег сужает правило до выбранных входов.
            var arr = new JsonArray();
            foreach (var v in r.InboundTag.Select(t => t.Trim()).Where(t => t.Length > 0))
                arr.Add(v);
            if (arr.Count > 0) { rule["inboundTag"] = arr; hasCond = true; }
        }
        if (r.Source is { Count: > 0 })
        {
            var arr = new JsonArray();
            // Source addresses go through Sanitize.Ip but, unlike the ip list, are not checked by
            // GeoGuard.
            foreach (var v in r.Source.Select(Sanitize.Ip).Where(v => v.Length > 0))
                arr.Add(v);
            if (arr.Count > 0) { rule["source"] = arr; hasCond = true; }
        }
        // Port and network are copied as single trimmed strings, without splitting or validation.
        if (!string.IsNullOrWhiteSpace(r.Port)) { rule["port"] = r.Port.Trim(); hasCond = true; }
        if (!string.IsNullOrWhiteSpace(r.Network)) { rule["network"] = r.Network.Trim(); hasCond = true; }

        if (!hasCond)
        {
            warnings.Add($"Правило «{(r.Remarks.Length > 0 ? r.Remarks : "без имени")}» пропущено: не задано ни одного условия.");
            return null!;
        }
        return rule;
    }
}
