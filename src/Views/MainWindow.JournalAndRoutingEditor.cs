/*
 * Labels connection-journal entries with the routing rule that most likely handled them, and
 * drives the journal toolbar and the routing editor. ResolveRuleName checks fixed special cases
 * first. It then walks the enabled rules of the active profile with local matchers for process,
 * network, port, domain and IP that approximate rule matching. The journal handlers filter, copy,
 * clear and open logs and trace files. The routing methods sync the simple/expert toggle, fill the
 * profile picker, keep a catch-all rule at the end of a profile and build display titles. Code
 * that changes controls sets _initialising or _routingViewInitialising first, so the matching
 * change handlers return early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Counts of matched log and connection rows for the header; BtnClearLog_Click zeroes them.
    /// </summary>
    private int _logMatched;
    private int _connMatched;
    private int _connTotal;
    /// <summary>
    /// Process name used to filter the connection view; null means all programs, matching the first
    /// ProcOption built in RefreshProcessFilter.
    /// </summary>
    private string? _programFilter;
    /// <summary>
    /// Set only while SyncRoutingViewToggle writes the radio buttons, so RoutingViewMode_Checked
    /// does not save and refresh again.
    /// </summary>
    private bool _routingViewInitialising;
    /// <summary>
    /// Profile shown in CmbRoutingEdit; RefreshRoutingEditor keeps it when the active profile is
    /// not found.
    /// </summary>
    private RoutingProfile? _editingRouting;

    /// <summary>
    /// Returns a display label in priority order: DNS, blocked QUIC, Windows connectivity checks,
    /// app gating, first explicit rule match, a sole rule for the outbound, the catch-all, and
    /// finally any named rule or the profile name.
    /// </summary>
    private string ResolveRuleName(ConnectionEvent c)
    {
        // Brackets are stripped so an IPv6 literal such as "[::1]" parses as an address in
        // IpListMatches; a null host becomes "" and never matches domain tokens.
        var host = (c.Host ?? "").Trim().Trim('[', ']');
        var net = (c.Network ?? "").ToLowerInvariant();

        // Any port-53 connection is labelled DNS before rules are consulted, whatever outbound it
        // used.
        if (c.Outbound == "dns-out" || c.Port == 53)
            return "DNS туннеля";

        // Labelled as QUIC blocking only when the setting is on and the event is blocked UDP to
        // port 443; otherwise blocked traffic falls through to the rules.
        if (c.Outbound == "block" &&
            S.Settings.BlockQuic &&
            c.Port == 443 &&
            net.StartsWith("udp", StringComparison.Ordinal))
            return "Блокировка QUIC";

        if (host.EndsWith("msftconnecttest.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("msftncsi.com", StringComparison.OrdinalIgnoreCase))
            return "Проверка связи Windows";

        // App gating only explains direct connections that carry a process name: in AllExcept mode
        // a listed enabled app is an exclusion, and in OnlySelected mode an unlisted app is
        // outside the list.
        if (c.Outbound == "direct" && !string.IsNullOrEmpty(c.Process))
        {
            var proc = c.Process!;
            if (S.Settings.AppsMode == AppGateMode.AllExcept &&
                S.Settings.Apps.Any(a => a.Enabled && string.Equals(a.File, proc, StringComparison.OrdinalIgnoreCase)))
                return "Исключение приложений";
            if (S.Settings.AppsMode == AppGateMode.OnlySelected &&
                !S.Settings.Apps.Any(a => a.Enabled && string.Equals(a.File, proc, StringComparison.OrdinalIgnoreCase)))
                return "Вне списка приложений";
        }

        var active = S.ActiveRouting;
        // Only enabled rules are considered, and their profile order is kept so the first explicit
        // match wins.
        var rules = active.Rules.Where(r => r.Enabled).ToList();

        foreach (var r in rules.Where(r => !r.IsCatchAll))
        {
            if (!OutboundMatchesRule(c.Outbound, r.OutboundTag)) continue;
            if (!RuleExplicitlyMatches(r, host, c.Port, net, c.Process)) continue;
            // A matching rule without remarks is labelled with the profile name.
            return string.IsNullOrWhiteSpace(r.Remarks) ? active.Name : r.Remarks!;
        }

        // With no explicit match, a lone non-catch-all rule for this outbound that has remarks is
        // taken as the one that handled it.
        var byTag = rules.Where(r => !r.IsCatchAll && OutboundMatchesRule(c.Outbound, r.OutboundTag)).ToList();
        if (byTag.Count == 1 && !string.IsNullOrWhiteSpace(byTag[0].Remarks))
            return byTag[0].Remarks!;

        // The last catch-all is used, which is the one EnsureFallbackRule keeps at the end of the
        // list.
        var fallback = rules.LastOrDefault(r => r.IsCatchAll);
        if (fallback != null && OutboundMatchesRule(c.Outbound, fallback.OutboundTag))
        {
            if (!string.IsNullOrWhiteSpace(fallback.Remarks)) return fallback.Remarks!;
            return "Правило по умолчанию";
        }

        var named = byTag.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Remarks));
        return named?.Remarks ?? $"Набор «{active.Name}»";
    }

    /// <summary>
    /// Equal tags match, and two null tags count as equal. A server-specific rule tag also matches
    /// the core tag it maps to, or the generic "proxy" tag.
    /// </summary>
    private static bool OutboundMatchesRule(string? coreOutbound, string? ruleOutbound)
    {
        if (string.Equals(coreOutbound, ruleOutbound, StringComparison.Ordinal)) return true;
        if (OutboundTags.IsServer(ruleOutbound))
        {
            var core = OutboundTags.CoreTag(ruleOutbound)!;
            return coreOutbound == core || coreOutbound == "proxy";
        }
        return false;
    }

    /// <summary>
    /// Process, network and port act as filters that can reject the rule. The result is true only
    /// if at least one explicit criterion was present: processes, a port other than the full range,
    /// domains or IPs. A rule that has only Network "udp" therefore returns false even for UDP
    /// traffic.
    /// </summary>
    private static bool RuleExplicitlyMatches(RoutingRuleItem rule, string host, int port, string net, string? process)
    {
        if (rule.Process is { Count: > 0 })
        {
            if (process == null) return false;
            // Rule entries may be full paths; only their file name is compared, so "C:\Apps\x.exe"
            // matches process "x.exe", ignoring case.
            if (!rule.Process.Any(p => string.Equals(Path.GetFileName(p), process, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.Network))
        {
            var allowed = rule.Network.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each comma-separated network is matched as a case-insensitive prefix of the event's
            // network.
            if (!allowed.Any(n => net.StartsWith(n, StringComparison.OrdinalIgnoreCase))) return false;
        }

        // "0-65535" is the catch-all marker written by EnsureFallbackRule, so it is treated as no
        // port filter and does not count as an explicit match.
        if (!string.IsNullOrWhiteSpace(rule.Port) &&
            rule.Port.Trim() != "0-65535" &&
            !PortMatches(rule.Port, port))
            return false;

        var explicitMatch = (rule.Process is { Count: > 0 }) ||
                            (!string.IsNullOrWhiteSpace(rule.Port) && rule.Port.Trim() != "0-65535");

        if (rule.Domain is { Count: > 0 })
        {
            if (!DomainListMatches(rule.Domain, host)) return false;
            explicitMatch = true;
        }

        if (rule.Ip is { Count: > 0 })
        {
            if (!IpListMatches(rule.Ip, host)) return false;
            explicitMatch = true;
        }

        return explicitMatch;
    }

    /// <summary>
    /// Accepts single ports and "lo-hi" ranges separated by commas; parts that fail to parse are
    /// skipped. For "80,443,1000-2000" and port 1500, the first two parts fail and the range
    /// matches.
    /// </summary>
    private static bool PortMatches(string spec, int port)
    {
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            // A dash at index 0, as in "-5", is not read as a range; that part goes to the
            // single-port parse instead.
            if (dash > 0 && int.TryParse(part.AsSpan(0, dash), out var lo) &&
                int.TryParse(part.AsSpan(dash + 1), out var hi))
            {
                if (port >= lo && port <= hi) return true;
                continue;
            }
            if (int.TryParse(part, out var single) && single == port) return true;
        }
        return false;
    }

    /// <summary>
    /// Empty hosts and IP literals never match domain tokens, since those are left to
    /// IpListMatches.
    /// </summary>
    private static bool DomainListMatches(List<string> tokens, string host)
    {
        if (host.Length == 0 || System.Net.IPAddress.TryParse(host, out _))
            return false;

        foreach (var raw in tokens)
        {
            var t = raw.Trim();
            // "full:" needs the whole host to be equal, ignoring case.
            if (t.StartsWith("full:", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(host, t[5..], StringComparison.OrdinalIgnoreCase)) return true;
                continue;
            }
            if (t.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
            {
                var d = t[7..];
                // "domain:example.com" matches "example.com" and "a.example.com", but the added
                // dot keeps "badexample.com" from matching.
                if (string.Equals(host, d, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            if (t.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase))
            {
                // "keyword:" matches anywhere in the host.
                if (host.Contains(t[8..], StringComparison.OrdinalIgnoreCase)) return true;
                continue;
            }
            if (t.Equals("geosite:private", StringComparison.OrdinalIgnoreCase))
            {
                // Localhost, ".local" names and single-label names with no dot are treated as
                // private.
                if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
                    !host.Contains('.'))
                    return true;
                continue;
            }
            // Named geosite categories are approximated by fixed suffix or substring checks, not
            // by category data.
            if (t.Equals("geosite:category-gov-ru", StringComparison.OrdinalIgnoreCase))
            {
                if (host.EndsWith("gosuslugi.ru", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("nalog.ru", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("mos.ru", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".gov.ru", StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            if (t.Equals("geosite:category-bank-ru", StringComparison.OrdinalIgnoreCase))
            {
                if (host.Contains("sberbank", StringComparison.OrdinalIgnoreCase) ||
                    host.Contains("tbank", StringComparison.OrdinalIgnoreCase) ||
                    host.Contains("tinkoff", StringComparison.OrdinalIgnoreCase) ||
                    host.Contains("vtb.ru", StringComparison.OrdinalIgnoreCase) ||
                    host.Contains("alfabank", StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            if (t.Equals("geosite:category-ru", StringComparison.OrdinalIgnoreCase))
            {
                if (host.EndsWith(".ru", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".su", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".xn--p1ai", StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith(".рф", StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            // Other geosite categories and regexp tokens are not evaluated and never match here.
            if (t.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase))
                continue;

            // A token with no prefix is treated like "domain:": the same host or any subdomain of
            // it.
            if (string.Equals(host, t, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + t, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches only when the host parses as an IP address; "geoip:private" is checked by address
    /// ranges, and other tokens match only by exact address.
    /// </summary>
    private static bool IpListMatches(List<string> tokens, string host)
    {
        if (!System.Net.IPAddress.TryParse(host, out var ip)) return false;
        // The byte array has length 4 only for IPv4, which gates the private-range checks below.
        var v = ip.GetAddressBytes();
        foreach (var raw in tokens)
        {
            var t = raw.Trim();
            if (t.Equals("geoip:private", StringComparison.OrdinalIgnoreCase))
            {
                if (System.Net.IPAddress.IsLoopback(ip)) return true;
                if (v.Length == 4 &&
                    (v[0] == 10 || (v[0] == 172 && v[1] is >= 16 and <= 31) ||
                     (v[0] == 192 && v[1] == 168) || (v[0] == 169 && v[1] == 254)))
                    return true;
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;
                continue;
            }
            // Other geoip categories are not evaluated here.
            if (t.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase)) continue;
            // Tokens containing '/' are not compared, so only single addresses can match here.
            if (t.IndexOf('/') < 0 && System.Net.IPAddress.TryParse(t, out var single) && single.Equals(ip))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds every process seen in the connection log to _seenPrograms, which only grows here. It
    /// rebuilds the list with "all programs" first, then names sorted ignoring case. It reselects
    /// the current filter, or the first item if that filter is gone.
    /// </summary>
    private void RefreshProcessFilter()
    {
        if (CmbProcess == null) return;
        foreach (var e in S.Log.Connections())
        {
            var p = e.Process;
            if (p != null) _seenPrograms.Add(p);
        }

        var items = new List<ProcOption> { new(null, "Все программы") };
        items.AddRange(_seenPrograms.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                    .Select(n => new ProcOption(n, n)));

        // The previous flag is saved and restored rather than cleared, so a caller that already
        // set _initialising keeps it, and the selection change does not reload the view.
        bool was = _initialising;
        _initialising = true;
        CmbProcess.ItemsSource = items;
        CmbProcess.SelectedItem = items.FirstOrDefault(o =>
            string.Equals(o.Name, _programFilter, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        _initialising = was;
    }

    private void CmbProcess_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by code during refreshes.
        if (_initialising) return;
        if (CmbProcess.SelectedItem is not ProcOption opt) return;
        _programFilter = opt.Name;
        ReloadLogView();
    }

    private void UpdateTraceBanner()
    {
        if (TraceBanner == null) return;
        var on = S.Settings.DebugTrace;
        TraceBanner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (TxtTracePath != null)
        {
            var path = S.Log.TraceFile;
            // Before a trace file exists, the log folder is shown instead.
            TxtTracePath.Text = string.IsNullOrEmpty(path) ? Paths.LogDir : path;
        }
        if (PanelTraceLiveMeta != null)
            PanelTraceLiveMeta.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Saves the setting and switches tracing in the log at once. When the core is running, the
    /// notice offers a reconnect, since its text says verbose core output starts only after
    /// reconnecting.
    /// </summary>
    private void ChkDebugTrace_Changed(object? sender, RoutedEventArgs e)
    {
        if (_initialising) return;
        var on = ChkDebugTrace.IsChecked == true;
        S.Settings.DebugTrace = on;
        S.SaveSettings();
        S.Log.SetTrace(on);
        UpdateTraceBanner();
        if (on)
            ShowNotice(
                "Подробная запись включена.",
                S.Core.State == CoreState.Running
                    ? $"Ядро начнёт писать подробно после переподключения. {S.Log.TraceFile}"
                    : S.Log.TraceFile,
                S.Core.State == CoreState.Running ? "Переподключить" : null,
                () => _ = ReconnectAsync(),
                "info");
    }

    private void BtnOpenTrace_Click(object? sender, RoutedEventArgs e)
    {
        var path = S.Log.TraceFile;
        // Shows a hint instead of trying to open a path that does not exist yet.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ShowNotice(
                "Файл трассировки ещё не создан.",
                "Включите «Подробную запись в файл» и переподключитесь.",
                null, null, "info");
            return;
        }

        try
        {
            // Flushes first so the opened file includes buffered lines.
            S.Log.Flush();
            // Shell execute opens the file with whatever application is associated with its type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось открыть файл трассировки.", ex.Message, null, null, "warn");
        }
    }

    /// <summary>
    /// Unlike the process filter, this handler has no _initialising guard, so any selection change
    /// reloads the view.
    /// </summary>
    private void CmbLogLevel_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (CmbLogLevel.SelectedItem is not LevelOption opt) return;
        _logFilter = opt.Level;
        ReloadLogView();
    }

    /// <summary>
    /// Copies the rows of whichever view is active as tab-separated lines, connections with their
    /// route and rule label.
    /// </summary>
    private void BtnCopyLog_Click(object? sender, RoutedEventArgs e)
    {
        var onConn = ViewConnections is { IsChecked: true };
        string text;
        if (onConn)
        {
            text = string.Join(Environment.NewLine,
                _connRows.Select(r => $"{r.TimeText}\t{r.ProcessText}\t{r.Target} -> {r.RouteText}\t{r.RuleText}"));
        }
        else
        {
            text = string.Join(Environment.NewLine,
                _logRows.Select(r => $"{r.Time}\t{r.Level}\t{r.Message}"));
        }

        // An empty row list joins to an empty string, which is reported rather than copied.
        if (string.IsNullOrEmpty(text))
        {
            ShowNotice("Копировать пока нечего — список пуст.", null, null, null, "info");
            return;
        }
        try
        {
            Clipboard.SetText(text);
            ShowNotice(onConn
                ? "Список соединений скопирован в буфер обмена."
                : "Журнал скопирован в буфер обмена.", null, null, null, "ok");
        }
        catch
        {
            // Clipboard failures, for example when another program holds the clipboard, are
            // reported instead of thrown.
            ShowNotice("Не удалось скопировать в буфер обмена.", null, null, null, "warn");
        }
    }

    private void BtnOpenLogDir_Click(object? sender, RoutedEventArgs e)
    {
        // Flushes before opening so files in the folder are up to date.
        S.Log.Flush();
        try
        {
            Process.Start(new ProcessStartInfo(Paths.LogDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось открыть папку логов.", ex.Message, null, null, "warn");
        }
    }

    private void BtnClearLog_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewConnections.IsChecked == true)
        {
            // Clearing connections also clears the stored connections, not only the rows. Clearing
            // the journal resets only the rows and counters shown.
            _connRows.Clear();
            S.Log.ClearConnections();
            _connTotal = _connMatched = 0;
        }
        else
        {
            _logRows.Clear();
            _counts.Total = _counts.Info = _counts.Warnings = _counts.Errors = 0;
            _logMatched = 0;
        }
        UpdateLogHeader();
    }

    /// <summary>
    /// Applies the saved simple/expert choice to the radio buttons and panels; expert mode also
    /// shows the rule-order hint and the header add button.
    /// </summary>
    private void SyncRoutingViewToggle()
    {
        if (RbRoutingSimple == null || RbRoutingExpert == null) return;
        bool advanced = S.Settings.RoutingAdvancedView;
        // The flag stops RoutingViewMode_Checked from reacting to these writes.
        _routingViewInitialising = true;
        RbRoutingSimple.IsChecked = !advanced;
        RbRoutingExpert.IsChecked = advanced;
        _routingViewInitialising = false;
        if (PanelRoutingSimple != null)
            PanelRoutingSimple.Visibility = advanced ? Visibility.Collapsed : Visibility.Visible;
        if (PanelRoutingExpert != null)
            PanelRoutingExpert.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        if (TxtRuleOrderHint != null)
            TxtRuleOrderHint.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        if (BtnRoutingHeaderAdd != null)
            BtnRoutingHeaderAdd.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RoutingViewMode_Checked(object? sender, RoutedEventArgs e)
    {
        if (_routingViewInitialising || _initialising) return;
        bool advanced = RbRoutingExpert is { IsChecked: true };
        // Saves only when the mode actually changed, since both radio buttons raise Checked.
        if (S.Settings.RoutingAdvancedView != advanced)
        {
            S.Settings.RoutingAdvancedView = advanced;
            S.SaveSettings();
        }
        SyncRoutingViewToggle();
        RefreshRules();
    }

    private void RefreshRoutingEditor()
    {
        if (CmbRoutingEdit == null) return;
        bool was = _initialising;
        _initialising = true;
        // The picker groups profiles by IsBuiltIn, so built-in and custom sets appear apart.
        var view = new ListCollectionView(S.Routings.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RoutingProfile.IsBuiltIn)));
        CmbRoutingEdit.ItemsSource = view;
        // The selection prefers the active profile, then the previously edited one, then the first
        // profile; it is null only when there are no profiles.
        _editingRouting = S.Routings.FirstOrDefault(r => r.Id == S.ActiveRouting.Id)
                          ?? _editingRouting
                          ?? S.Routings.FirstOrDefault();
        CmbRoutingEdit.SelectedItem = _editingRouting;
        _initialising = was;
        // Runs after the flag is restored, so the rule list reflects the new selection.
        RefreshRules();
    }

    /// <summary>
    /// Makes sure the profile ends with an enabled catch-all and returns it. It uses the last
    /// catch-all, or an empty last rule; otherwise it appends a new "proxy" rule. Routings are
    /// saved only when something changed. For example, [A, catch-all, B] becomes [A, B, catch-all].
    /// </summary>
    private RoutingRuleItem EnsureFallbackRule(RoutingProfile profile)
    {
        int index = profile.Rules.FindLastIndex(r => r.IsCatchAll);
        if (index < 0 && profile.Rules.Count >= 1 && profile.Rules[^1] is { IsEmpty: true })
            index = profile.Rules.Count - 1;
        if (index >= 0)
        {
            var fallback = profile.Rules[index];
            bool changed = false;
            // A fallback with neither port nor network gets the full port range, the marker
            // RuleExplicitlyMatches treats as matching everything.
            if (string.IsNullOrWhiteSpace(fallback.Port) && string.IsNullOrWhiteSpace(fallback.Network))
            {
                fallback.Port = "0-65535";
                changed = true;
            }
            if (!fallback.Enabled)
            {
                fallback.Enabled = true;
                changed = true;
            }
            if (index != profile.Rules.Count - 1)
            {
                profile.Rules.RemoveAt(index);
                profile.Rules.Add(fallback);
                changed = true;
            }
            if (changed) S.SaveRoutings();
            return fallback;
        }

        var created = new RoutingRuleItem
        {
            Remarks = "Всё остальное — через VPN",
            OutboundTag = "proxy",
            Port = "0-65535",
            Enabled = true,
        };
        profile.Rules.Add(created);
        S.SaveRoutings();
        return created;
    }

    /// <summary>
    /// Keeps a built-in fallback's remarks only while it still goes to that preset's expected
    /// outbound: "direct" for blocked-only, "proxy" otherwise. If a user changes it, for example to
    /// "block", the title is generated from the tag instead.
    /// </summary>
    private string FallbackTitle(RoutingProfile profile, RoutingRuleItem fallback)
    {
        if (profile.IsBuiltIn && !string.IsNullOrWhiteSpace(fallback.Remarks))
        {
            var expectedTag = profile.Id == "builtin-blocked-only"
                ? "direct"
                : "proxy";
            if (fallback.OutboundTag == expectedTag)
                return fallback.Remarks!;
        }

        return fallback.OutboundTag switch
        {
            "proxy" => "Всё остальное — через VPN",
            "direct" => "Всё остальное — напрямую",
            "block" => "Всё остальное — блокировать",
            var tag => "Всё остальное — " + TagLabel(tag).ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Built-in presets get fixed summaries by id. Custom profiles get their description cut to the
    /// first sentence when ". " appears before index 95. For "Sites go direct. Rest via VPN.", idx
    /// is 15, giving "Sites go direct.".
    /// </summary>
    private static string ConcisePresetSubtitle(RoutingProfile profile)
    {
        if (profile.IsBuiltIn)
        {
            return profile.Id switch
            {
                "builtin-except-ru" => "Российские сайты — напрямую, остальное — через VPN.",
                "builtin-blocked-only" => "Только заблокированное — через VPN, остальное — напрямую.",
                "builtin-all" => "Весь трафик — через VPN, кроме локальной сети и рекламы.",
                _ => profile.Description,
            };
        }

        if (string.IsNullOrWhiteSpace(profile.Description))
            return "Пользовательский набор правил маршрутизации.";

        var text = profile.Description.Trim();
        var idx = text.IndexOf(". ", StringComparison.Ordinal);
        if (idx > 0 && idx < 95)
            return text[..(idx + 1)];
        return text;
    }

    /// <summary>
    /// Runs once per profile id; the id is recorded before the early returns, so an empty or
    /// missing choice list is not retried for the same profile.
    /// </summary>
    private void SyncQuickActionDefault(RoutingProfile profile, RoutingRuleItem fallback)
    {
        if (_lastQuickActionPresetId == profile.Id) return;
        _lastQuickActionPresetId = profile.Id;
        if (TxtQuickSiteHint != null)
        {
            TxtQuickSiteHint.Text = "";
            TxtQuickSiteHint.Visibility = Visibility.Collapsed;
        }

        if (CmbQuickAction?.ItemsSource is not IEnumerable<FallbackChoice> raw) return;
        var choices = raw.ToList();
        if (choices.Count == 0) return;

        // The default quick action is the opposite of the fallback: "proxy" when leftover traffic
        // goes direct, otherwise "direct".
        var defaultTag = Sanitize.OutboundTag(fallback.OutboundTag) == "direct"
            ? "proxy"
            : "direct";
        CmbQuickAction!.SelectedItem = choices.FirstOrDefault(c => c.Tag == defaultTag) ?? choices[0];
    }
}
