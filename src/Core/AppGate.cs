using System.IO;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>Гейт приложений: режим и список .exe превращаются в правила режима правил (`RoutingRule.Process`). В прочих режимах правила идут как есть.
/// Туннельные правила при выборочном режиме переносятся внутрь гейта, чтобы не захватывать приложения, которых список не назначает.</summary>
public static class AppGate
{
    public const string Marker = "\u0001apps:";

    public const string ExceptRemarks = Marker + "except";
    public const string RestRemarks = Marker + "rest";
    public const string SelectedRemarks = Marker + "selected";

    /// <param name="rules">Пользовательские правила (без гейтов и служебных, их верхний слой дописывает клиент).</param>
    /// <param name="mode">Режим гейта.</param>
    /// <param name="apps">Список .exe под гейтом.</param>
    /// <param name="indexOf">Нумерация строк в движок (`u-{i}`) — хвосты остаются в центре диагностики.</param>
    public static List<Entry> Apply(IReadOnlyList<RoutingRuleItem> rules, AppGateMode mode, IEnumerable<string> apps, Func<RoutingRuleItem, int> indexOf)
    {
        // With no process path, self is empty. It then matches no name in AllExcept and is not
        // added in OnlySelected.
        var self = Path.GetFileName(Environment.ProcessPath ?? "");
        var names = Names(apps);
        var list = new List<Entry>();

        switch (mode)
        {
            case AppGateMode.AllExcept:
                {
                    // Сам «Луч» в список исключений не попадает.
                    var excepted = names.Where(n => !n.Equals(self, StringComparison.OrdinalIgnoreCase)).ToList();
                    // If the list is empty or held only this program, no gate rule is emitted and
                    // user rules apply to every application.
                    if (excepted.Count > 0)
                        list.Add(new Entry(new RoutingRuleItem { Remarks = ExceptRemarks, OutboundTag = "direct", Process = excepted }, "gate"));
                    foreach (var r in rules)
                        list.Add(new Entry(r, "u-" + indexOf(r)));
                    break;
                }
            case AppGateMode.OnlySelected:
                {
                    var selected = names.ToList();
                    // «Луч» добавляется в список всегда.
                    if (self.Length > 0 && !selected.Any(n => n.Equals(self, StringComparison.OrdinalIgnoreCase))) selected.Add(self);
                    foreach (var r in rules)
                    {
                        var tag = "u-" + indexOf(r);
                        if (!ToTunnel(r))
                        {
                            list.Add(new Entry(r, tag));
                            continue;
                        }
                        // A rule with its own apps keeps only those also on the gate list, in both
                        // casings: rule ["Chrome.exe"] with gate ["chrome.exe"] gives
                        // ["Chrome.exe", "chrome.exe"]. With no overlap, only the direct tail
                        // remains.
                        var processes = r.Process is { Count: > 0 } ? Intersect(Names(r.Process), selected) : selected;
                        if (processes.Count > 0)
                        {
                            var n = r.Clone();
                            n.Process = processes;
                            list.Add(new Entry(n, tag));
                        }
                        // This tests the rule's original list, not the narrowed one, so a rule
                        // whose apps all fell outside the gate gets no DNS copy.
                        if (r.Process is not { Count: > 0 })
                        {
                            // Правило без своих приложений дублируется для DNS-запросов самого ядра (dns-internal).
                            var n = r.Clone();
                            n.InboundTag = ["dns-internal"];
                            list.Add(new Entry(n, tag + "n"));
                        }
                        // Хвост: остальные приложения по этому правилу идут напрямую.
                        var d = r.Clone();
                        d.OutboundTag = "direct";
                        d.Process = null;
                        list.Add(new Entry(d, tag + "d"));
                    }
                    // These three must stay last: gate-rest matches any TCP or UDP traffic and
                    // would shadow every rule after it.
                    list.Add(new Entry(new RoutingRuleItem { Remarks = SelectedRemarks, OutboundTag = "proxy", Process = selected }, "gate-selected"));
                    list.Add(new Entry(new RoutingRuleItem { Remarks = SelectedRemarks, OutboundTag = "proxy", InboundTag = ["dns-internal"] }, "gate-selectedn"));
                    list.Add(new Entry(new RoutingRuleItem { Remarks = RestRemarks, OutboundTag = "direct", Network = "tcp,udp" }, "gate-rest"));
                    break;
                }
            default:
                foreach (var r in rules)
                    list.Add(new Entry(r, "u-" + indexOf(r)));
                break;
        }
        return list;
    }

    /// <summary>Идёт ли правило в туннель (и, значит, заслуживает переноса внутрь гейта).
    /// Правила direct и block остаются снаружи.</summary>
    public static bool ToTunnel(RoutingRuleItem r)
    {
        var tag = Sanitize.OutboundTag(r.OutboundTag);
        return tag == "proxy" || OutboundTags.IsServer(tag);
    }

    /// <summary>Имена файлов из списка приложений: в список входят имя как есть и его строчная форма, без повторов (сравнение в ядре регистрозависимо).</summary>
    public static List<string> Names(IEnumerable<string> apps)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in apps)
        {
            // Paths are cut to the file name. Null, blank and directory-only entries are skipped.
            var v = Path.GetFileName((raw ?? "").Trim());
            if (v.Length == 0) continue;
            // "Chrome.EXE" yields "Chrome.EXE" and "chrome.exe"; an already lowercase name yields
            // one entry.
            foreach (var form in new[] { v, v.ToLowerInvariant() })
                if (seen.Add(form)) list.Add(form);
        }
        return list;
    }

    private static List<string> Intersect(List<string> a, List<string> b)
    {
        // Forms from either list are kept when the name appears in both, ignoring case. Distinct
        // is ordinal, so both casings survive.
        var wanted = b.Select(x => x.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        return a.Concat(b).Where(x => wanted.Contains(x.ToLowerInvariant()) && a.Any(y => y.Equals(x, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Запись сводки с индексом её строки в центре диагностики (хвосты гейта всегда имеют свой).</summary>
    public sealed record Entry(RoutingRuleItem Rule, string Tag);
}
