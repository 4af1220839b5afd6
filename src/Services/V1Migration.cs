/*
 * Looks at one routing profile for three things: process-only rules that can move into the app
 * list, a .ru bypass that misses domain traffic, and scattered direct domain-only rules. It then
 * applies whichever parts are chosen. Analyze picks the profile and passes it to AnalyzeProfile,
 * which builds a Plan of flags, counts and prepared AppPick entries without changing state. Apply
 * finds the Plan's profile again by id and writes a backup. It then runs app migration, the .ru
 * bypass changes and domain consolidation in that order, changing state.Settings and profile.Rules
 * in place, and saves both unless running in test mode without a data-dir override.
 */
using System.Collections.Generic;
using System.Linq;
using LiteVpn.Core;
using LiteVpn.Models;

namespace LiteVpn.Services;

// Перенос порядков v1 на текущую модель Lite: секции
// «Приложения VPN», домен-правило .ru и разрозненные списки доменов. Каждый блок выполняется
// только если в профиле действительно есть что менять.
// Применяется к выбранному профилю (вызывающий решает к какому).
public static class V1Migration
{
    // Кандидат из v1-процессной строки: правило, id его исходящего и сами имена процессов.
    public sealed class ProcessCandidate
    {
        /// <summary>
        /// The rule's trimmed remarks, or its first two process names joined by ", " when remarks
        /// are blank. Apply rebuilds this same string to find the rule to remove, so both places
        /// must build it the same way.
        /// </summary>
        public required string RuleRemarks { get; init; }
        public required string OutboundTag { get; init; }
        public required bool Enabled { get; init; }
        /// <summary>
        /// Process names with blank ones dropped and the rest trimmed; an entry may still be a full
        /// path, which BuildAppPicks reduces to a file name.
        /// </summary>
        public required List<string> Entries { get; init; }
    }

    /// <summary>
    /// Result of AnalyzeProfile for one profile. Apply finds that profile again through ProfileId,
    /// so the Plan stays usable only while the profile exists in state.Routings.
    /// </summary>
    public sealed class Plan
    {
        public string ProfileId { get; init; } = "";
        public string ProfileName { get; init; } = "";
        public List<ProcessCandidate> ProcessRulesToMove { get; init; } = [];   // будут сняты из маршрута
        public List<AppPick> AppsToAdd { get; init; } = [];            // новые записи в «Приложения VPN»
        public bool CanMigrateApps { get; init; }
        /// <summary>
        /// Stays equal to the current AppsMode unless a migration was chosen; then it is AllExcept
        /// for direct-only candidates or OnlySelected for proxy-only ones.
        /// </summary>
        public AppGateMode TargetAppsMode { get; init; }
        public List<string> KeptComplexProcessRules { get; init; } = [];          // осталось кастомным
        /// <summary>
        /// Lists every custom direct domain-only rule, even when CanConsolidateDomains is false;
        /// rules with blank remarks appear as "Без названия".
        /// </summary>
        public List<string> FragmentedRuleNames { get; init; } = [];
        public bool NeedsRuBypassFix { get; init; }
        public bool NeedsDomainStrategyFix { get; init; }
        public bool NeedsCategoryRuRule { get; init; }
        public bool NeedsGovBankRuRules { get; init; }
        public bool CanConsolidateDomains { get; init; }
        /// <summary>
        /// Counts each repeat of a sanitized domain after its first sighting, compared
        /// case-insensitively across all those rules.
        /// </summary>
        public int DuplicateDomainCount { get; init; }
        public int RedundantRuDomainCount { get; init; }                 // .ru-строки внутри свода — их покрывает geosite:category-ru

        /// <summary>
        /// KeptComplexProcessRules is not considered here, so a profile holding only unmovable
        /// process rules produces no offer.
        /// </summary>
        public bool HasAnything => CanMigrateApps || NeedsRuBypassFix || CanConsolidateDomains;

        /// <summary>
        /// Joins the offered parts in the same order HasAnything checks them; returns an empty
        /// string when nothing is offered.
        /// </summary>
        public string ShortSummary()
        {
            var parts = new List<string>();
            if (CanMigrateApps) parts.Add($"программы в маршрутах ({AppsToAdd.Count} шт.)");
            if (NeedsRuBypassFix) parts.Add("обход сайтов .ru работает не полностью");
            if (CanConsolidateDomains) parts.Add($"разрозненные списки сайтов ({FragmentedRuleNames.Count} шт.)");
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Each switch gates one block of Apply, and that block also needs its matching Plan flag to be
    /// true.
    /// </summary>
    public sealed class Options
    {
        public bool MigrateApps { get; set; } = true;
        public bool FixRuBypass { get; set; } = true;
        public bool ConsolidateDomains { get; set; } = true;
        /// <summary>
        /// Only has an effect during consolidation, and only when the profile holds a direct
        /// geosite:category-ru rule at that moment, including one Apply has just inserted.
        /// </summary>
        public bool PruneRedundantRuDomains { get; set; } = true;
    }

    public sealed class ApplyResult
    {
        public int AppsMoved { get; init; }
        public bool RuFixed { get; init; }
        public int RulesMerged { get; init; }                 // сколько однотипных правил свели в одно
        public int DuplicatesRemoved { get; init; }           // дубликаты доменов, убранные при сведении
        public int RedundantRuRemoved { get; init; }          // .ru-строк внутри свода — убрано (покрывает geosite:category-ru)
        public string BackupPath { get; init; } = "";
        /// <summary>
        /// BackupPath does not count here, because a backup is written even when nothing ends up
        /// changing.
        /// </summary>
        public bool Changed => AppsMoved > 0 || RuFixed || RulesMerged > 0 || DuplicatesRemoved > 0 || RedundantRuRemoved > 0;
    }

    // Проверяет текущее состояние и возвращает план миграции (null, если предлагать нечего).
    // Без targetProfile берётся активный профиль.
    public static Plan? Analyze(AppState state, RoutingProfile? targetProfile = null)
    {
        var profile = targetProfile ?? state.ActiveRouting;
        // A target with no rules returns null at once, so the search through other profiles below
        // never starts.
        if (profile == null || profile.Rules == null || profile.Rules.Count == 0) return null;
        var result = AnalyzeProfile(profile, state.Settings);
        if (result.HasAnything) return result;
        // Если в активном профиле предлагать нечего, проверяем остальные пользовательские профили.
        // Явный targetProfile (вкладка «Правила») уважает выбор пользователя.
        if (targetProfile == null)
        {
            // Profiles are tried in state.Routings order and the first one with something to offer
            // wins; built-in profiles and the one already checked are skipped.
            foreach (var other in state.Routings)
            {
                if (other.Id == profile.Id || other.IsBuiltIn || other.Rules == null) continue;
                var alt = AnalyzeProfile(other, state.Settings);
                if (alt.HasAnything) return alt;
            }
        }
        return null;
    }

    public static Plan AnalyzeProfile(RoutingProfile profile, AppSettings settings)
    {
        var rules = profile.Rules!;
        // The last enabled, non-empty catch-all decides the default route; with none, the default
        // is taken to be proxy.
        var catchAll = rules.LastOrDefault(r => r.Enabled && !r.IsEmpty && r.IsCatchAll);
        var defaultTag = catchAll != null ? Sanitize.OutboundTag(catchAll.OutboundTag) : "proxy";

        var directCands = new List<ProcessCandidate>();
        var proxyCands = new List<ProcessCandidate>();
        var keptComplex = new List<string>();
        foreach (var r in rules)
        {
            if (r.Process == null || r.Process.Count == 0) continue;
            // Процесс-правило с любыми посторонними условиями — осталось бы пустышкой после удаления процессов.
            var hasOtherConditions = (r.Domain != null && r.Domain.Count > 0)
                || (r.Ip != null && r.Ip.Count > 0)
                || (r.Protocol != null && r.Protocol.Count > 0)
                || (r.Source != null && r.Source.Count > 0)
                || (r.InboundTag != null && r.InboundTag.Count > 0)
                || !string.IsNullOrWhiteSpace(r.Port) || !string.IsNullOrWhiteSpace(r.Network);
            var tag = Sanitize.OutboundTag(r.OutboundTag);
            var rem = string.IsNullOrWhiteSpace(r.Remarks) ? string.Join(", ", r.Process.Take(2)) : r.Remarks.Trim();
            // Rules with extra conditions, a server outbound or the block outbound are only
            // reported. Removing their process list would change what they match.
            if (hasOtherConditions || OutboundTags.IsServer(tag) || tag == "block")
            {
                keptComplex.Add(rem);
                continue;
            }
            var cand = new ProcessCandidate
            {
                RuleRemarks = rem, OutboundTag = tag, Enabled = r.Enabled,
                Entries = r.Process.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList()
            };
            // A sanitized tag other than direct or proxy lands in neither list.
            if (tag == "direct") directCands.Add(cand);
            else if (tag == "proxy") proxyCands.Add(cand);
        }

        // Процессы только «напрямую» переезжают в исключения («Все, кроме»), только «через прокси»
        // при прямом маршруте по умолчанию — в «Только выбранные»; иначе правила остаются как есть.
        var targetCands = new List<ProcessCandidate>();
        var targetMode = settings.AppsMode;
        var moveProcessRules = false;
        // Moves happen only when all candidates point one way. For example, two direct rules, no
        // proxy rules and AppsMode All give AllExcept with both moved. One direct and one proxy
        // rule fall to the else branch and are kept.
        if (directCands.Count > 0 && proxyCands.Count == 0 && (settings.AppsMode == AppGateMode.All || settings.AppsMode == AppGateMode.AllExcept))
        { targetCands = directCands; targetMode = AppGateMode.AllExcept; moveProcessRules = true; }
        else if (proxyCands.Count > 0 && directCands.Count == 0 && defaultTag == "direct" && (settings.AppsMode == AppGateMode.All || settings.AppsMode == AppGateMode.OnlySelected))
        { targetCands = proxyCands; targetMode = AppGateMode.OnlySelected; moveProcessRules = true; }
        else
        {
            // When no move is chosen, every candidate is reported as kept.
            foreach (var c in directCands) keptComplex.Add(c.RuleRemarks);
            foreach (var c in proxyCands) keptComplex.Add(c.RuleRemarks);
        }
        // BuildAppPicks drops files already in settings.Apps, so CanMigrateApps turns false when
        // every file is already listed.
        var appsToAdd = moveProcessRules ? BuildAppPicks(targetCands, settings.Apps) : [];

        // A .ru bypass counts as present only as an enabled direct rule whose IP list holds
        // geoip:ru.
        var hasRuRule = rules.Any(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
            && r.Ip != null && r.Ip.Count > 0 && r.Ip.Any(ip => Sanitize.Ip(ip).Equals("geoip:ru", System.StringComparison.OrdinalIgnoreCase)));
        var hasRuDomain = rules.Any(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
            && r.Domain != null && r.Domain.Count > 0 && r.Domain.Any(d => Sanitize.Domain(d).Equals("geosite:category-ru", System.StringComparison.OrdinalIgnoreCase)));
        var hasGovBankDomain = rules.Any(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
            && r.Domain != null && r.Domain.Count > 0 && r.Domain.Any(d =>
            {
                var v = Sanitize.Domain(d);
                return v.Equals("geosite:category-gov-ru", System.StringComparison.OrdinalIgnoreCase) ||
                       v.Equals("geosite:category-bank-ru", System.StringComparison.OrdinalIgnoreCase);
            }));
        // Any enabled rule with a geoip: entry counts, whatever its outbound, because only the
        // domain strategy is judged here.
        var hasGeoIpRule = rules.Any(r => r.Enabled
            && r.Ip != null && r.Ip.Count > 0 && r.Ip.Any(ip => Sanitize.Ip(ip).StartsWith("geoip:", System.StringComparison.OrdinalIgnoreCase)));
        // Counts .ru-like tokens across all enabled direct domain rules, system rules included;
        // repeated tokens count each time.
        var customRuDomains = rules.Where(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
            && r.Domain != null && r.Domain.Count > 0).SelectMany(r => r.Domain!).Count(IsCoveredByCategoryRu);
        // Example: the default route is proxy and direct rules list a.ru, b.su and c.рф, which
        // makes the count 3. A .ru change is then needed even without a geoip:ru rule. Built-in
        // profiles are never touched.
        var needsRuFix = !profile.IsBuiltIn && defaultTag == "proxy" && (hasRuRule || customRuDomains >= 3);
        // Under AsIs, a request that carries only a domain is not resolved for IP matching, so
        // geoip rules miss it; IPIfNonMatch is set later for this case.
        var hasIpFixableBypass = !profile.IsBuiltIn && hasGeoIpRule && string.Equals(profile.DomainStrategy, "AsIs", System.StringComparison.OrdinalIgnoreCase);

        var needCategoryRu = needsRuFix && !hasRuDomain;
        var needGovBankRu = needsRuFix && !hasGovBankDomain;
        // The gov/bank rules are not part of this flag; Apply adds them only together with the
        // category-ru rule.
        var needsRuBypassFix = hasIpFixableBypass || needCategoryRu;

        // Excludes rules that hold any system list or check domain, so only user-made direct lists
        // are gathered.
        var customDomainOnly = rules.Where(r => IsCustomDomainOnlyRule(r, "direct")).ToList();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var dups = 0; var redundantRu = 0;
        // Redundant .ru tokens are counted only when a category-ru rule exists or is about to be
        // added, since only then does it cover them.
        var needsConsolidation = hasRuDomain || needCategoryRu;
        foreach (var r in customDomainOnly)
            foreach (var raw in r.Domain!)
            {
                var d = Sanitize.Domain(raw);
                if (d.Length == 0) continue;
                // Example: rules ["a.ru", "x.com"] and ["X.com"] give dups = 1, and a.ru adds 1 to
                // redundantRu when needsConsolidation is true.
                if (!seen.Add(d)) dups++;
                else if (needsConsolidation && IsCoveredByCategoryRu(d)) redundantRu++;
            }
        // Two or more rules, any duplicate, or at least three redundant .ru tokens qualify, so
        // even a single rule can be consolidated.
        var fragmented = customDomainOnly.Count >= 2 || dups > 0 || (needsConsolidation && redundantRu >= 3);
        var canConsolidate = !profile.IsBuiltIn && fragmented;

        return new Plan
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            CanMigrateApps = moveProcessRules && appsToAdd.Count > 0,
            TargetAppsMode = targetMode,
            ProcessRulesToMove = targetCands,
            AppsToAdd = appsToAdd,
            KeptComplexProcessRules = keptComplex,
            NeedsRuBypassFix = needsRuBypassFix,
            NeedsDomainStrategyFix = hasIpFixableBypass,
            NeedsCategoryRuRule = needCategoryRu,
            NeedsGovBankRuRules = needGovBankRu,
            CanConsolidateDomains = canConsolidate,
            FragmentedRuleNames = customDomainOnly.Select(r => string.IsNullOrWhiteSpace(r.Remarks) ? "Без названия" : r.Remarks.Trim()).ToList(),
            DuplicateDomainCount = dups,
            RedundantRuDomainCount = redundantRu,
        };
    }

    public static ApplyResult Apply(AppState state, Plan plan, Options options)
    {
        var profile = state.Routings.FirstOrDefault(r => r.Id == plan.ProfileId);
        // If the profile has vanished since analysis, nothing is backed up, changed, saved or
        // marked dismissed.
        if (profile == null) return new ApplyResult();
        // The backup is taken before any change; a failed backup returns an empty path and Apply
        // goes on.
        var backup = CreateBackup(state);
        var appsMoved = 0; var ruFixed = false; var merged = 0; var dups = 0; var redundantRu = 0;

        if (options.MigrateApps && plan.CanMigrateApps && plan.AppsToAdd.Count > 0)
        {
            // Files are checked again because settings.Apps may have gained entries since Analyze.
            var existing = new System.Collections.Generic.HashSet<string>(state.Settings.Apps.Select(a => a.File), System.StringComparer.OrdinalIgnoreCase);
            foreach (var a in plan.AppsToAdd)
                if (existing.Add(a.File)) { state.Settings.Apps.Add(a); appsMoved++; }
            // The mode is switched even if every pick was already present and appsMoved stays 0.
            state.Settings.AppsMode = plan.TargetAppsMode;
            // Снимаем процесс-правила, перенесённые в «Приложения VPN».
            var movedSet = new System.Collections.Generic.HashSet<string>(
                plan.ProcessRulesToMove.Select(c => c.RuleRemarks + "|" + c.OutboundTag), System.StringComparer.OrdinalIgnoreCase);
            // Repeats the analysis filters and the remarks|tag key, compared case-insensitively.
            // Every pure process rule with a matching key is removed, disabled ones included.
            profile.Rules.RemoveAll(r =>
            {
                if (r.Process == null || r.Process.Count == 0) return false;
                if ((r.Domain != null && r.Domain.Count > 0) || (r.Ip != null && r.Ip.Count > 0) ||
                    (r.Protocol != null && r.Protocol.Count > 0) || (r.Source != null && r.Source.Count > 0) ||
                    (r.InboundTag != null && r.InboundTag.Count > 0) || !string.IsNullOrWhiteSpace(r.Port) || !string.IsNullOrWhiteSpace(r.Network)) return false;
                var rem = string.IsNullOrWhiteSpace(r.Remarks) ? string.Join(", ", r.Process.Take(2)) : r.Remarks.Trim();
                var tag = Sanitize.OutboundTag(r.OutboundTag);
                return movedSet.Contains(rem + "|" + tag);
            });
        }

        if (options.FixRuBypass && plan.NeedsRuBypassFix)
        {
            // A changed domain strategy alone also counts as ruFixed.
            if (plan.NeedsDomainStrategyFix)
            { profile.DomainStrategy = "IPIfNonMatch"; ruFixed = true; }
            if (plan.NeedsCategoryRuRule)
            {
                // Встать перед правилом geoip:ru, чтобы .ru-домены не ушли в прокси;
                // правило госуслуг и банков идёт перед ним.
                var anchor = profile.Rules.FindIndex(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
                    && r.Ip != null && r.Ip.Count > 0 && r.Ip.Any(ip => Sanitize.Ip(ip).Equals("geoip:ru", System.StringComparison.OrdinalIgnoreCase)));
                // Fallbacks: the last catch-all rule, enabled or not, otherwise the end of the
                // list. Example: [private, geoip:ru direct, catch-all] gives anchor 1, and the new
                // rules push geoip:ru down to index 3.
                if (anchor < 0) anchor = profile.Rules.FindLastIndex(r => r.IsCatchAll);
                if (anchor < 0) anchor = profile.Rules.Count;
                var rules = new List<RoutingRuleItem>();
                if (plan.NeedsGovBankRuRules)
                    rules.Add(new RoutingRuleItem { Remarks = "Госуслуги и банки", Enabled = true, OutboundTag = "direct",
                        Domain = ["geosite:category-gov-ru", "geosite:category-bank-ru", "geosite:ru-available-only-inside"] });
                rules.Add(new RoutingRuleItem { Remarks = "Российские сайты", Enabled = true, OutboundTag = "direct",
                    Domain = ["geosite:category-ru"] });
                // InsertRange keeps list order, so the gov/bank rule ends up just ahead of the
                // category-ru rule.
                profile.Rules.InsertRange(anchor, rules);
                ruFixed = true;
            }
        }

        if (options.ConsolidateDomains && plan.CanConsolidateDomains)
        {
            // Checked again after the insert above, so a category-ru rule added in the same run
            // allows pruning. The inserted rules hold system geosite entries, so consolidation
            // leaves them alone.
            var hasRuCategory = profile.Rules.Any(r => r.Enabled && Sanitize.OutboundTag(r.OutboundTag) == "direct"
                && r.Domain != null && r.Domain.Count > 0 && r.Domain.Any(d => Sanitize.Domain(d).Equals("geosite:category-ru", System.StringComparison.OrdinalIgnoreCase)));
            var firstIdx = -1;
            var own = new List<string>();
            var geos = new List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var toRemove = new List<RoutingRuleItem>();
            // Rules are collected in list order, so the merged list keeps the first-seen spelling
            // and order of each domain.
            for (int i = 0; i < profile.Rules.Count; i++)
            {
                var r = profile.Rules[i];
                if (!IsCustomDomainOnlyRule(r, "direct")) continue;
                if (firstIdx < 0) firstIdx = i;
                toRemove.Add(r);
                foreach (var raw in r.Domain!)
                {
                    var d = Sanitize.Domain(raw);
                    if (d.Length == 0) continue;
                    // Duplicates are counted here from the current rules, not taken from the Plan.
                    if (!seen.Add(d)) { dups++; continue; }
                    // Geosite entries are never pruned; they are placed after the plain domains in
                    // the merged list.
                    if (d.StartsWith("geosite:", System.StringComparison.OrdinalIgnoreCase)) geos.Add(d);
                    else if (options.PruneRedundantRuDomains && hasRuCategory && IsCoveredByCategoryRu(d)) redundantRu++;
                    else own.Add(d);
                }
            }
            if (toRemove.Count > 0 && firstIdx >= 0)
            {
                merged = toRemove.Count;
                // Remove works by reference, so each collected rule instance is taken out even if
                // another rule has equal content.
                foreach (var r in toRemove) profile.Rules.Remove(r);
                var domain = new List<string>(own.Count + geos.Count);
                domain.AddRange(own);
                domain.AddRange(geos);
                // Removed rules sit at or after firstIdx, so the merged rule takes the place of
                // the first one. Example: [A, c1, B, c2] becomes [A, merged, B]. If every token
                // was pruned, the rules are removed with no replacement.
                if (domain.Count > 0)
                    profile.Rules.Insert(System.Math.Min(firstIdx, profile.Rules.Count),
                        new RoutingRuleItem { Remarks = "Мои сайты напрямую", Enabled = true, OutboundTag = "direct", Domain = domain });
            }
        }

        // Set whatever the outcome, so the offer is not shown again after any Apply on an existing
        // profile.
        state.Settings.V1MigrationDismissed = true;
        // Тестам не пишем в живые файлы (App.IsTestMode); запись возможна только на переопределённом data-dir.
        if (!App.IsTestMode || !string.IsNullOrWhiteSpace(Paths.DataDirOverride))
        {
            // Routings and settings are saved together, because app migration changes both.
            state.SaveRoutings();
            state.SaveSettings();
        }
        return new ApplyResult { AppsMoved = appsMoved, RuFixed = ruFixed, RulesMerged = merged, DuplicatesRemoved = dups, RedundantRuRemoved = redundantRu, BackupPath = backup };
    }

    // Узнаёт исполняемый файл по имени процесса и берёт заголовок из сведений о версии файла.
    // Имя процесса не всегда соответствует ярлыку (dovpn.exe → DO VPN, AmneziaVPN-service.exe → AmneziaVPN), поэтому резолвим.
    private static List<AppPick> BuildAppPicks(List<ProcessCandidate> candidates, List<AppPick> existing)
    {
        // Picks added here also join this set, so a file named in two candidates yields one pick,
        // taking the first candidate's Enabled value.
        var existingFiles = new System.Collections.Generic.HashSet<string>(existing.Select(a => a.File), System.StringComparer.OrdinalIgnoreCase);
        // No exe map is built in test mode, so name-based path lookup below is skipped as well.
        var exeMap = App.IsTestMode ? null : InstalledApps.BuildKnownExeMap();
        var result = new List<AppPick>();
        foreach (var c in candidates)
        {
            foreach (var raw in c.Entries)
            {
                // Quotes around a pasted path are stripped before the directory check.
                var entry = raw.Trim().Trim('"');
                if (entry.Length == 0) continue;
                var hasDir = entry.Contains('\\') || entry.Contains('/');
                // Example: "C:\Apps\tool.exe" becomes file "tool.exe", while "tool.exe" is kept as
                // given.
                var file = hasDir ? System.IO.Path.GetFileName(entry) : entry;
                if (string.IsNullOrWhiteSpace(file) || !existingFiles.Add(file)) continue;

                var path = "";
                // A path written in the rule is used only if that file exists; otherwise the file
                // name is resolved through the exe map, outside test mode only.
                if (hasDir && System.IO.File.Exists(entry)) path = InstalledApps.OnDiskPath(entry);
                else if (!App.IsTestMode) path = InstalledApps.ResolveExePath(file, exeMap);
                var title = "";
                if (path.Length > 0 && System.IO.File.Exists(path))
                {
                    try
                    {
                        // The title comes from FileDescription, then ProductName; any read error
                        // leaves it blank and falls through to the name-based title.
                        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                        title = (info.FileDescription ?? "").Trim();
                        if (title.Length == 0) title = (info.ProductName ?? "").Trim();
                    }
                    catch { }
                }
                if (title.Length == 0)
                {
                    var nameNoExt = System.IO.Path.GetFileNameWithoutExtension(file);
                    // Example: file "tool.exe" with remarks "Tools" gives "tool (Tools)", while
                    // remarks "tool" or "tool.exe" give just "tool".
                    title = !string.IsNullOrWhiteSpace(c.RuleRemarks) && !c.RuleRemarks.Equals(file, System.StringComparison.OrdinalIgnoreCase) && !c.RuleRemarks.Equals(nameNoExt, System.StringComparison.OrdinalIgnoreCase) ? nameNoExt + " (" + c.RuleRemarks + ")" : nameNoExt;
                }
                result.Add(new AppPick { File = file, Path = path, Title = title, Enabled = c.Enabled });
            }
        }
        return result;
    }

    /// <summary>
    /// True only for an enabled, non-catch-all rule on the given outbound whose sole condition is a
    /// non-empty domain list. A single system token anywhere in that list rules the whole rule out.
    /// </summary>
    internal static bool IsCustomDomainOnlyRule(RoutingRuleItem r, string targetOutbound)
    {
        if (!r.Enabled || r.IsCatchAll) return false;
        if (Sanitize.OutboundTag(r.OutboundTag) != targetOutbound) return false;
        if (r.Domain == null || r.Domain.Count == 0) return false;
        if ((r.Ip != null && r.Ip.Count > 0) || (r.Process != null && r.Process.Count > 0) || (r.Protocol != null && r.Protocol.Count > 0) ||
            (r.Source != null && r.Source.Count > 0) || (r.InboundTag != null && r.InboundTag.Count > 0) ||
            !string.IsNullOrWhiteSpace(r.Port) || !string.IsNullOrWhiteSpace(r.Network)) return false;
        // Системные правила (приватные адреса, реклама, .ru-категории, списки обходов, проверки сети) оставляем нетронутыми.
        foreach (var raw in r.Domain)
        {
            var v = Sanitize.Domain(raw);
            if (v.Equals("geosite:private", System.StringComparison.OrdinalIgnoreCase) || v.Equals("geosite:category-ads-all", System.StringComparison.OrdinalIgnoreCase)
                || v.Equals("geosite:category-ru", System.StringComparison.OrdinalIgnoreCase) || v.Equals("geosite:category-gov-ru", System.StringComparison.OrdinalIgnoreCase)
                || v.Equals("geosite:category-bank-ru", System.StringComparison.OrdinalIgnoreCase) || v.Equals("geosite:ru-available-only-inside", System.StringComparison.OrdinalIgnoreCase)
                || v.Equals("geosite:ru-blocked", System.StringComparison.OrdinalIgnoreCase) || v.Equals("geosite:refilter", System.StringComparison.OrdinalIgnoreCase)
                || v.Contains("msftconnecttest.com", System.StringComparison.OrdinalIgnoreCase) || v.Contains("msftncsi.com", System.StringComparison.OrdinalIgnoreCase)
                || v.Contains("adobe.io", System.StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Examples: "domain:shop.ru" and "full:ru" give true, "keyword:ru" and "geosite:ru-blocked"
    /// give false, and "example.com" gives false.
    /// </summary>
    public static bool IsCoveredByCategoryRu(string rawToken)
    {
        var t = Sanitize.Domain(rawToken);
        if (t.Length == 0) return false;
        if (t.StartsWith("geosite:", System.StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("regexp:", System.StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("keyword:", System.StringComparison.OrdinalIgnoreCase)) return false;
        var body = t;
        // The slice lengths 7 and 5 are the lengths of "domain:" and "full:".
        if (body.StartsWith("domain:", System.StringComparison.OrdinalIgnoreCase)) body = body[7..];
        else if (body.StartsWith("full:", System.StringComparison.OrdinalIgnoreCase)) body = body[5..];
        return body.EndsWith(".ru", System.StringComparison.OrdinalIgnoreCase) ||
               body.EndsWith(".su", System.StringComparison.OrdinalIgnoreCase) ||
               body.EndsWith(".xn--p1ai", System.StringComparison.OrdinalIgnoreCase) ||
               body.EndsWith(".рф", System.StringComparison.OrdinalIgnoreCase) ||
               body.Equals("ru", System.StringComparison.OrdinalIgnoreCase);
    }

    // Резервная копия правил и настроек перед изменениями (восстановить вручную файлом).
    private static string CreateBackup(AppState state)
    {
        try
        {
            // The routing file is copied if present, otherwise the in-memory routings are written
            // out. Settings are only copied when their file exists. Each run overwrites the
            // previous backups, and any exception yields an empty path.
            var dir = Paths.DataDir;
            System.IO.Directory.CreateDirectory(dir);
            var routingBak = System.IO.Path.Combine(dir, "routing.v1.bak.json");
            if (System.IO.File.Exists(Paths.RoutingFile))
                System.IO.File.Copy(Paths.RoutingFile, routingBak, overwrite: true);
            else
                Storage.Save(routingBak, state.Routings.ToList());
            var settingsBak = System.IO.Path.Combine(dir, "settings.v1.bak.json");
            if (System.IO.File.Exists(Paths.SettingsFile))
                System.IO.File.Copy(Paths.SettingsFile, settingsBak, overwrite: true);
            return routingBak;
        }
        catch { return ""; }
    }
}
