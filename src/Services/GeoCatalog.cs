/*
 * Supplies the data behind routing-rule pickers: a fixed catalog of geosite:/geoip: list tokens
 * grouped by theme, the category names gathered from that catalog, an extra list and the default
 * routing profiles, and the executables a rule can target. Executables are looked up in several
 * places: caller-supplied entries, running processes from ProcessScanner, .lnk shortcuts read
 * through ShellLink and, for ResolveExePath, registry App Paths plus fixed install folders. Paths
 * are compared ignoring case and normalized through OnDiskPath, so one file reached with different
 * casing yields one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>
/// Запись каталога готовых геосписков. geosite:/geoip: подключаются как обычное правило
/// маршрутизации.
/// </summary>
public sealed record GeoEntry(string Group, string Title, string Token, string Hint)
{
    /// <summary>IP-список или доменный — от вида токена.</summary>
    public bool IsIp => Token.StartsWith("geoip:", StringComparison.Ordinal);
}

public static class GeoCatalog
{
    /// <summary>
    /// Entries of one group sit together, so first appearance gives the order Россия,
    /// Заблокированное, Сервисы, Категории. Hint is an empty string, never null, when there is no
    /// note. Tokens keep the lower-case prefix that GeoEntry.IsIp checks with a case-sensitive
    /// ordinal comparison.
    /// </summary>
    public static readonly IReadOnlyList<GeoEntry> All = new[]
    {
        new GeoEntry("Россия", "Российские сайты", "geosite:category-ru", "Крупные российские домены целиком"),
        new GeoEntry("Россия", "Работает только из РФ", "geosite:ru-available-only-inside",
            "Сервисы, которые блокируют зарубежные адреса. Через VPN они сломаются"),
        new GeoEntry("Россия", "Госуслуги и госсайты", "geosite:category-gov-ru",
            "gosuslugi.ru, nalog.ru, mos.ru и подобные"),
        new GeoEntry("Россия", "Банки и платежи", "geosite:category-bank-ru",
            "Сбер, Т-Банк, ВТБ и другие. Почти всегда должны идти напрямую"),
        new GeoEntry("Россия", "Магазины и маркетплейсы", "geosite:category-ecommerce-ru",
            "Ozon, Wildberries, Яндекс.Маркет"),
        new GeoEntry("Россия", "Российские медиа", "geosite:category-media-ru",
            "Новостные сайты и видеосервисы"),
        new GeoEntry("Россия", "Российские IP-адреса", "geoip:ru",
            "Всё, что физически размещено в России"),
        new GeoEntry("Заблокированное", "Заблокировано в РФ", "geosite:ru-blocked",
            "Основной список заблокированных доменов"),
        new GeoEntry("Заблокированное", "Заблокировано (расширенный)", "geosite:refilter",
            "Список re:filter — шире, но иногда с лишним"),
        new GeoEntry("Заблокированное", "Заблокированные IP", "geoip:ru-blocked",
            "IP-адреса из реестра блокировок"),
        new GeoEntry("Сервисы", "Яндекс", "geosite:yandex", ""),
        new GeoEntry("Сервисы", "VK", "geosite:vk", ""),
        new GeoEntry("Сервисы", "Telegram", "geosite:telegram", ""),
        new GeoEntry("Сервисы", "Telegram (IP)", "geoip:telegram",
            "Нужно, когда Telegram ходит мимо доменов"),
        new GeoEntry("Сервисы", "Google", "geosite:google", ""),
        new GeoEntry("Сервисы", "YouTube", "geosite:youtube", ""),
        new GeoEntry("Сервисы", "Discord", "geosite:discord", ""),
        new GeoEntry("Сервисы", "Steam", "geosite:steam", ""),
        new GeoEntry("Сервисы", "Netflix", "geosite:netflix", ""),
        new GeoEntry("Сервисы", "Spotify", "geosite:spotify", ""),
        new GeoEntry("Сервисы", "GitHub", "geosite:github", ""),
        new GeoEntry("Сервисы", "OpenAI (ChatGPT)", "geosite:openai", ""),
        new GeoEntry("Сервисы", "Anthropic (Claude)", "geosite:anthropic", ""),
        new GeoEntry("Сервисы", "Instagram", "geosite:instagram", ""),
        new GeoEntry("Сервисы", "Facebook", "geosite:facebook", ""),
        new GeoEntry("Сервисы", "X (Twitter)", "geosite:twitter", ""),
        new GeoEntry("Категории", "Реклама и трекеры", "geosite:category-ads-all",
            "Обычно ставят в «Заблокировать»"),
        new GeoEntry("Категории", "Игровые платформы", "geosite:category-games",
            "Steam, Epic, Battle.net и другие"),
        new GeoEntry("Категории", "Локальная сеть", "geoip:private",
            "192.168.*, 10.* и прочие внутренние адреса"),
        new GeoEntry("Категории", "Локальные домены", "geosite:private",
            "localhost и внутренние имена"),
    };

    /// <summary>
    /// Recomputed on each read. Distinct uses default case-sensitive string equality, so a group
    /// spelled with different letter case would appear twice.
    /// </summary>
    public static IEnumerable<string> Groups => All.Select(e => e.Group).Distinct();
}

/// <summary>
/// Имена категорий геосписков, собранные из дополнительного списка, каталога и готовых
/// шаблонов маршрутов — без префикса geosite:/geoip: и без части после «@».
/// </summary>
public static class GeoTokens
{
    /// <summary>Имена категорий domain-списков — без префикса «geosite:» — из каталога,
    /// дополнительного списка и готовых шаблонов маршрутов (DefaultRouting).</summary>
    public static IReadOnlyCollection<string> SiteCategories() => Collect("geosite:");

    /// <summary>То же — имена IP-категорий без префикса «geoip:».</summary>
    public static IReadOnlyCollection<string> IpCategories() => Collect("geoip:");

    private static HashSet<string> Collect(string prefix)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // AllTokens is walked afresh on each call, so every SiteCategories or IpCategories call
        // rebuilds all profiles from DefaultRouting.BuildAll.
        foreach (var t in AllTokens())
        {
            if (!t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var name = t[prefix.Length..].Split('@', 2)[0].Trim();
            if (name.Length > 0) names.Add(name);
        }
        return names;
    }

    /// <summary>Категории, которые добавляются к найденным в каталоге и шаблонах маршрутов.</summary>
    private static readonly string[] Extra = new[]
    {
        "geosite:category-ru",
        "geosite:ru-available-only-inside",
        "geosite:category-gov-ru",
        "geosite:category-bank-ru"
    };

    /// <summary>
    /// A lazy sequence in the order Extra, catalog, routing profiles. Order only decides which
    /// spelling Collect keeps. All four Extra tokens also appear in the catalog, so the set absorbs
    /// them as duplicates.
    /// </summary>
    private static IEnumerable<string> AllTokens()
    {
        foreach (var e in Extra) yield return e;
        foreach (var e in GeoCatalog.All) yield return e.Token;
        foreach (var p in DefaultRouting.BuildAll())
            foreach (var token in TokensOf(p)) yield return token;
    }

    /// <summary>
    /// Yields every domain entry and then every IP entry of each rule in turn, unfiltered; anything
    /// without a geosite:/geoip: prefix passes through for Collect to discard. A null Domain or Ip
    /// list counts as empty, but profile and profile.Rules must be non-null. Because this is an
    /// iterator, that failure surfaces only when the result is enumerated.
    /// </summary>
    public static IEnumerable<string> TokensOf(RoutingProfile profile)
    {
        foreach (var rule in profile.Rules)
        {
            foreach (var d in rule.Domain ?? new List<string>()) yield return d;
            foreach (var ip in rule.Ip ?? new List<string>()) yield return ip;
        }
    }
}

/// <summary>
/// Установленные программы для выбора в правилах. Берём ярлыки Start Menu и Desktop — туда
/// ставятся почти все программы. Цель ярлыка читается через <see cref="ShellLink"/>.
/// </summary>
public static class InstalledApps
{
    /// <summary>
    /// Ярлыки служебных утилит — деинсталляторы, справка, сайты, обновления — в список не попадают.
    /// </summary>
    private static readonly string[] Noise =
    {
        "uninstall", "unins", "удалить", "деинсталл", "readme", "help", "справка", "license",
        "website", "сайт", "manual", "документац", "changelog", "update", "обновить"
    };

    public static List<AppPick> Scan()
    {
        // Order matters for which title wins: all-users Start Menu programs, then the current
        // user's Start Menu programs, the user's desktop and the all-users desktop. Missing
        // folders are filtered out just below.
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // With no process path this is empty, which no existing target equals, so nothing is
        // excluded as self.
        var self = Environment.ProcessPath ?? "";
        // Keyed by target path ignoring case. The first shortcut met for a target wins and
        // supplies the title, so Start Menu names take precedence over desktop ones.
        var byPath = new Dictionary<string, AppPick>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(Directory.Exists))
        {
            // AttributesToSkip = 0 overrides the default of skipping hidden and system files, so
            // hidden shortcuts are read too.
            IEnumerable<string> links;
            // A subfolder this user may not read is skipped; the search is lazy, so it would
            // otherwise throw inside the loop below.
            try { links = Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch { continue; }
            foreach (var lnk in links)
            {
                string target;
                // A shortcut that ShellLink cannot read is skipped, and a null target is dropped
                // by the filter below.
                try { target = ShellLink.Target(lnk); }
                catch { continue; }
                // Только существующие .exe вне папки Windows и не сама программа.
                if (target == null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(target) ||
                    target.StartsWith(windows, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(target, self, StringComparison.OrdinalIgnoreCase)) continue;

                // Noise words match as substrings of both the shortcut name and the exe file name.
                // "Uninstall Foo" and "unins000.exe" are both dropped, and so is any name that
                // merely contains a word such as "update".
                var shortcutName = Path.GetFileNameWithoutExtension(lnk);
                if (IsNoise(shortcutName) || IsNoise(Path.GetFileName(target))) continue;

                // Normalizing first gives the stored Path and File the on-disk spelling. The key
                // comparer already ignores case, so ContainsKey only decides which shortcut came
                // first.
                var onDisk = OnDiskPath(target);
                if (byPath.ContainsKey(onDisk)) continue;
                byPath[onDisk] = new AppPick { File = Path.GetFileName(onDisk), Path = onDisk, Title = shortcutName };
            }
        }
        // Sorted by title with a current-culture, case-insensitive comparison, so the output does
        // not depend on dictionary order.
        return byPath.Values.OrderBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Кандидаты для правил: уже известные, выполняющиеся сейчас и установленные по ярлыку,
    /// без повторов по пути.
    /// </summary>
    public static List<RunningApp> Candidates(IEnumerable<RunningApp>? known = null)
    {
        // TryAdd keeps the first entry per FullPath, ignoring case. Priority is therefore
        // caller-supplied known apps, then running processes, then installed shortcuts, which get
        // 0 as their last constructor argument. Both scans, including the recursive shortcut walk,
        // run on every call.
        var all = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
        var sources = (known ?? Array.Empty<RunningApp>())
            .Concat(ProcessScanner.Scan())
            .Concat(Scan().Select(p => new RunningApp(p.File, p.Path, p.Title, 0)));
        foreach (var a in sources) all.TryAdd(a.FullPath, a);
        return all.Values.ToList();
    }

    /// <summary>Только сейчас выполняющиеся программы.</summary>
    public static List<AppPick> Running() =>
        ProcessScanner.Scan().Select(a => new AppPick
            { File = a.FileName, Path = a.FullPath, Title = a.DisplayName }).ToList();

    /// <summary>Один выбранный вручную файл.</summary>
    public static AppPick FromFile(string path)
    {
        // The title comes from the exe's version resource through Describe.
        var onDisk = OnDiskPath(path);
        return new AppPick { File = Path.GetFileName(onDisk), Path = onDisk, Title = Describe(onDisk) };
    }

    private static bool IsNoise(string name) =>
        Noise.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>Понятное имя программы из описания её exe: «Telegram Desktop», «Discord», «Steam».</summary>
    private static string Describe(string path)
    {
        try
        {
            // FileDescription is tried before ProductName, and blank or whitespace-only values are
            // passed over. Any exception while reading the metadata ends in the file-name
            // fallback.
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            foreach (var candidate in new[] { info.FileDescription, info.ProductName })
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate!.Trim();
        }
        catch { /* нет метаданных — имя файла ниже */ }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Путь с именем файла в том написании, в каком оно стоит на диске; если файл не найден
    /// или путь не читается — исходный путь.
    /// </summary>
    public static string OnDiskPath(string path)
    {
        // The parent folder is enumerated with the file name as the search pattern, which returns
        // the entry as stored: "C:\Apps\TELEGRAM.EXE" comes back as "C:\Apps\Telegram.exe" if that
        // is the on-disk name, and only the file-name part changes. A bare name with no folder, a
        // missing file, or any I/O or argument error returns the input unchanged.
        try
        {
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(dir) || name.Length == 0) return path;
            return Directory.EnumerateFiles(dir, name).FirstOrDefault() ?? path;
        }
        catch { return path; }
    }

    /// <summary>
    /// Полный путь exe по имени файла: сначала из knownByFile, затем из App Paths в реестре,
    /// затем из типичных папок Steam, Riot и Epic. Пустая строка — если не найден.
    /// </summary>
    public static string ResolveExePath(string fileName,
        IReadOnlyDictionary<string, string>? knownByFile = null)
    {
        // Only the file name survives trimming of spaces and quotes, so a quoted full path is
        // reduced to its exe name and its folder is ignored. Null or blank input returns "" at
        // once.
        var name = Path.GetFileName((fileName ?? "").Trim().Trim('"'));
        if (name.Length == 0) return "";

        // A known path is used only while that file still exists; otherwise the lookup falls
        // through to the registry.
        if (knownByFile != null && knownByFile.TryGetValue(name, out var known) && File.Exists(known))
            return OnDiskPath(known);

        // Per-user App Paths are checked before machine-wide ones. The key's default value holds
        // the exe path, possibly quoted, and a registry error in one hive moves on to the next.
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser,
                                      Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name);
                var path = (key?.GetValue("") as string)?.Trim().Trim('"');
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) return OnDiskPath(path);
            }
            catch { }
        }

        var candidates = new List<string>();
        try
        {
            using var steam = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // SteamPath may contain forward slashes, so they become backslashes before combining.
            // The Steam root and its bundled browser folder become the first candidates.
            var root = (steam?.GetValue("SteamPath") as string)?.Replace('/', '\\').Trim();
            if (!string.IsNullOrEmpty(root))
            {
                candidates.Add(Path.Combine(root, name));
                candidates.Add(Path.Combine(root, "bin", "cef", "cef.win7x64", name));
            }
        }
        catch { }

        // Fixed fallback folders follow and are checked in the order added. The first existing
        // file wins and is normalized through OnDiskPath.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        candidates.Add(Path.Combine(programFilesX86, "Steam", name));
        candidates.Add(Path.Combine(programFilesX86, "Steam", "bin", "cef", "cef.win7x64", name));

        candidates.Add(Path.Combine(programFiles, "Riot Vanguard", name));
        candidates.Add(Path.Combine(@"C:\Riot Games\Riot Client", name));
        candidates.Add(Path.Combine(@"D:\Riot Games\Riot Client", name));
        candidates.Add(Path.Combine(@"C:\Riot Games\VALORANT\live\ShooterGame\Binaries\Win64", name));
        candidates.Add(Path.Combine(@"D:\Riot Games\VALORANT\live\ShooterGame\Binaries\Win64", name));
        candidates.Add(Path.Combine(programFiles, "Epic Games", "Launcher", "Portal", "Binaries", "Win64", name));

        foreach (var candidate in candidates)
            try
            {
                if (File.Exists(candidate)) return OnDiskPath(candidate);
            }
            catch { }

        // Not found is signalled by an empty string, never null.
        return "";
    }

    /// <summary>
    /// Имя exe → полный путь: сначала запущенные процессы, затем программы, установленные по ярлыкам.
    /// </summary>
    public static Dictionary<string, string> BuildKnownExeMap()
    {
        // Keyed by exe file name ignoring case, and TryAdd keeps the first path, so running
        // processes beat shortcuts. When two installs share a file name, only one path survives,
        // and entries with an empty path are skipped. The result fits the knownByFile parameter of
        // ResolveExePath.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in ProcessScanner.Scan())
            if (app.FullPath.Length > 0) map.TryAdd(app.FileName, app.FullPath);
        foreach (var pick in Scan())
            if (pick.Path.Length > 0) map.TryAdd(pick.File, pick.Path);
        return map;
    }
}
