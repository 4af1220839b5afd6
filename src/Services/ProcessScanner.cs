using System.Diagnostics;
using System.IO;

namespace LiteVpn.Services;

/// <summary>
/// Список запущенных процессов для настройки приложений. Игра часто состоит из нескольких
/// процессов (античит + лаунчер + игра), их подбирает <see cref="FindRelated"/>.
/// </summary>
public static class ProcessScanner
{
    /// <summary>
    /// Общие каталоги-контейнеры: подъём к папке установки останавливается прямо под ними.
    /// </summary>
    static readonly HashSet<string> Containers = new(StringComparer.OrdinalIgnoreCase)
    {
        "program files", "program files (x86)", "programdata", "games", "game", "users",
        "appdata", "local", "roaming", "common files", "windowsapps", "steamlibrary",
        "desktop", "downloads",
    };

    /// <summary>Известные лаунчеры и античиты — пояснение, зачем их пускать вместе с игрой.</summary>
    static readonly Dictionary<string, string> Companions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vgc.exe"] = "Riot Vanguard (античит)",
        ["riotclientservices.exe"] = "Riot Client", ["riotclientux.exe"] = "Riot Client",
        ["riotclientcrashhandler.exe"] = "Riot Client",
        ["easyanticheat.exe"] = "EasyAntiCheat", ["easyanticheat_eos.exe"] = "EasyAntiCheat",
        ["start_protected_game.exe"] = "EasyAntiCheat",
        ["beservice.exe"] = "BattlEye (античит)", ["beclient.exe"] = "BattlEye (античит)",
        ["sguard64.exe"] = "ACE (античит)", ["ace-tray.exe"] = "ACE (античит)",
        ["anticheatexpert.exe"] = "ACE (античит)", ["gamemon.des"] = "nProtect GameGuard",
        ["steam.exe"] = "Steam", ["steamwebhelper.exe"] = "Steam", ["gameoverlayui.exe"] = "Steam",
        ["epicgameslauncher.exe"] = "Epic Games", ["epicwebhelper.exe"] = "Epic Games",
        ["battle.net.exe"] = "Battle.net", ["agent.exe"] = "Battle.net",
        ["hyp.exe"] = "HoYoPlay", ["wgc.exe"] = "Wargaming Game Center",
        ["gamingservices.exe"] = "Xbox / Gaming Services", ["4gamecis.exe"] = "4Game",
    };

    /// <summary>
    /// Всё, что запущено сейчас, кроме самой программы и процессов из системного каталога Windows;
    /// одинаковые exe сливаются в одну запись со счётчиком экземпляров.
    /// </summary>
    public static List<RunningApp> Scan()
    {
        // Keyed by full path ignoring case. The same exe in two folders gives two entries; repeat
        // processes of one path only raise the count.
        Dictionary<string, (string Name, int Instances)> found = new(StringComparer.OrdinalIgnoreCase);
        string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var own = Environment.ProcessPath ?? "";
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                string? path = SafePath(process);
                if (path is null)
                    continue;
                // Prefix test on the full path; this drops everything under the Windows folder,
                // including child folders.
                if (path.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase))
                    continue; // системные процессы Windows
                if (string.Equals(path, own, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (found.TryGetValue(path, out var hit))
                    found[path] = (hit.Name, hit.Instances + 1);
                else
                    found[path] = (Path.GetFileName(path), 1);
            }
            catch
            {
                // Чужие и системные процессы часто не отдают модуль — пропускаем, это норма.
            }
            finally
            {
                // Runs on every exit from the try, including the continue branches, so each
                // Process handle is released.
                process.Dispose();
            }
        }
        // Sorted by display name in the current culture for the list shown to the user.
        return found
            .Select(kv => new RunningApp(kv.Value.Name, kv.Key, DescribeFile(kv.Key), kv.Value.Instances))
            .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Спутники выбранного приложения: процессы из той же папки установки (античит чаще всего
    /// живёт там) и известные лаунчеры и античиты.
    /// </summary>
    public static List<RunningApp> FindRelated(RunningApp picked, IReadOnlyCollection<RunningApp> all)
    {
        var related = new List<RunningApp>();
        string? install = InstallRoot(picked.FullPath);
        foreach (var app in all)
        {
            if (string.Equals(app.FullPath, picked.FullPath, StringComparison.OrdinalIgnoreCase))
                continue;
            // The separator is appended so that "C:\Games\Foo" does not match
            // "C:\Games\FooBar\x.exe".
            if (install is not null && app.FullPath.StartsWith(install + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                related.Add(app with { CompanionReason = "та же папка установки" });
                // A same-folder match wins over a known-companion name, so no process is added
                // twice from this loop.
                continue;
            }
            if (Companions.TryGetValue(app.FileName, out var reason))
                related.Add(app with { CompanionReason = reason });
        }
        // Guards against duplicate paths in the input collection; only the first entry for each
        // path is kept.
        return related
            .DistinctBy(a => a.FullPath, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.CompanionReason == "та же папка установки" ? 0 : 1)
            .ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Папка установки по пути к exe: для Steam/Epic/GOG — папка игры, иначе подъём вверх,
    /// пока родитель не общий каталог и не корень диска. <c>null</c> — путь не разобрать.
    /// </summary>
    public static string? InstallRoot(string exePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(exePath));
            if (string.IsNullOrEmpty(dir))
                return null;
            foreach (var markerChain in new[]
                     {
                         @"\steamapps\common\",   // Steam
                         @"\Epic Games\",          // Epic
                         @"\GOG Galaxy\Games\",
                     })
            {
                int at = dir.IndexOf(markerChain, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    continue;
                // Example: "D:\SteamLibrary\steamapps\common\Game\bin" gives rest "Game\bin" and
                // returns "D:\SteamLibrary\steamapps\common\Game".
                var rest = dir[(at + markerChain.Length)..];
                var game = rest.Split(Path.DirectorySeparatorChar)[0];
                if (game.Length > 0)
                    return dir[..(at + markerChain.Length)] + game;
            }
            var current = new DirectoryInfo(dir);
            // Example: "C:\Program Files\Vendor\App\bin" climbs to Vendor and stops, because the
            // parent "Program Files" is a container. The parent.Parent check stops below the drive
            // root, so "D:\Tools\x.exe" gives "D:\Tools". A folder that is itself a container, such as
            // Downloads for "Downloads\x.exe", is not climbed out of into the user's home folder.
            while (current.Parent is { } parent && !Containers.Contains(parent.Name)
                   && !Containers.Contains(current.Name) && parent.Parent is not null)
                current = parent;
            return current.FullName;
        }
        catch
        {
            // Malformed path: FindRelated then matches by known companion name only.
            return null;
        }
    }

    static string? SafePath(Process process)
    {
        try
        {
            // MainModule throws for processes this one may not inspect or that have already
            // exited; null means skip.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null; // нет доступа к процессу — не наша забота
        }
    }

    /// <summary>Человеческое название из заголовка файла; нет — просто имя файла.</summary>
    static string DescribeFile(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // FileDescription is preferred over ProductName. Whitespace-only values count as
            // missing.
            foreach (var candidate in new[] { info.FileDescription, info.ProductName })
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate.Trim();
        }
        catch
        {
            // не страшно: покажем имя файла
        }
        return Path.GetFileName(path);
    }
}
