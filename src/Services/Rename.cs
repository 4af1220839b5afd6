using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LiteVpn.Core;

namespace LiteVpn.Services;

/// <summary>Результат переезда на новое имя: сообщение для пользователя и итог.</summary>
public sealed record RenameOutcome(string Message, bool Settled)
{
    /// <summary>Переезд не состоялся: программа остаётся под прежним именем.</summary>
    public static RenameOutcome Stuck(string message) => new(message, Settled: false);

    public static readonly RenameOutcome Nothing = new("", Settled: true);
}

/// <summary>
/// Переезд со старого имени «LiteVPN» на новое.
///
/// Под Windows запущенный exe нельзя ни переместить, ни переименовать. Поэтому программа копирует
/// себя во временную папку и запускает копию с ключом <see cref="MoverFlag"/>; копия ждёт
/// выхода программы, переименовывает её exe (<see cref="ExeFlag"/>) и папку, переносит
/// автозагрузку и ярлыки и запускает программу под новым именем.
/// Отметка о выполненном переезде хранится в <see cref="Paths.DataDir"/>.
/// </summary>
public static class Rename
{
    /// <summary>Ключ копии, которая переезжает; за ним <see cref="WaitFlag"/> и <see cref="ExeFlag"/>.</summary>
    public const string MoverFlag = "--move-install";

    /// <summary>
    /// These flags are also listed in ForwardedArguments and parsed in ParseMoveRequest; a new flag
    /// must be added in both places.
    /// </summary>
    const string WaitFlag = "--wait-pid";
    const string ExeFlag = "--moved-exe";
    /// <summary>
    /// Shared by CopySelfToTemp and the CleanupMovers search pattern; both must keep the same
    /// prefix.
    /// </summary>
    const string MoverPrefix = "luch-move-";

    /// <summary>Файл в данных: отмечает, что переезд уже выполнен.</summary>
    static string MarkerPath => Path.Combine(Paths.DataDir, ".renamed");

    /// <summary>exe под старым именем «LiteVPN».</summary>
    public static bool ExeIsLegacy(string exePath) =>
        !string.IsNullOrWhiteSpace(exePath)
        && Path.GetFileNameWithoutExtension(exePath).Equals("LiteVPN", StringComparison.OrdinalIgnoreCase);

    /// <summary>Папка под старым именем «LiteVPN», у которой есть родитель.</summary>
    public static bool FolderIsLegacy(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return false;
        // The trailing separator is trimmed so "C:\Apps\LiteVPN\" still yields the name "LiteVPN".
        // A drive root has no parent and gives false.
        var trimmed = dir.TrimEnd(Path.DirectorySeparatorChar);
        return Path.GetFileName(trimmed).Equals("LiteVPN", StringComparison.OrdinalIgnoreCase)
               && Path.GetDirectoryName(trimmed) is { Length: > 0 };
    }

    /// <summary>Путь exe под новым именем рядом со старым.</summary>
    public static string? WantedExePath(string exePath) =>
        Path.Combine(Path.GetDirectoryName(exePath) ?? "", "Luch.exe");

    /// <summary>Куда переехать папке; <c>null</c> — переезд не нужен или некуда.</summary>
    public static string? WantedDirPath(string dir)
    {
        if (!FolderIsLegacy(dir))
            return null;
        var parent = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return parent is { Length: > 0 } ? Path.Combine(parent, "Luch") : null;
    }

    static string? ExePath => Environment.ProcessPath;
    static string? ExeDir => ExePath is { Length: > 0 } p ? Path.GetDirectoryName(p) : null;

    /// <summary>Есть что переименовывать, и переезд ещё не отмечен выполненным.</summary>
    public static bool IsNeeded => !AlreadyDone
        && ((ExePath is { Length: > 0 } p && ExeIsLegacy(p))
            || (ExeDir is { Length: > 0 } d && FolderIsLegacy(d))
            || Autostart.LegacyExists());

    static bool AlreadyDone
    {
        get
        {
            try
            {
                return File.Exists(MarkerPath);
            }
            catch
            {
                // An unreadable marker counts as not done, so the move may run again on the next
                // start.
                return false;
            }
        }
    }

    /// <summary>Отмечает переезд выполненным: больше он не запускается.</summary>
    public static void MarkDone()
    {
        try
        {
            // Only the file's existence is checked; the timestamp is informational.
            File.WriteAllText(MarkerPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch
        {
            // не записали — проверка повторится при следующем запуске
        }
    }

    /// <summary>
    /// Запускает переезд (копия с <see cref="MoverFlag"/>); <c>true</c> — программе надо
    /// завершиться: её перезапустит копия под новым именем. При неудаче пояснение
    /// пишется в <paramref name="outcome"/>.
    /// </summary>
    public static bool Handoff(IEnumerable<string> args, out RenameOutcome outcome)
    {
        outcome = RenameOutcome.Nothing;
        // The start that the mover launched (--renamed) never hands off again, so a move that
        // could not finish settles instead of relaunching forever.
        if (!IsNeeded || args.Contains("--renamed"))
            return false;
        if (ExePath is not { Length: > 0 } exe || ExeDir is not { Length: > 0 })
            return false;
        try
        {
            // The copy gets a fresh GUID folder so it never locks the original exe, and repeated
            // hand-offs do not collide.
            var copyExe = CopySelfToTemp(exe);
            if (copyExe is null)
            {
                outcome = RenameOutcome.Stuck(
                    "Не удалось подготовить переезд на новое имя: нет доступа к временной папке. Программа работает под прежним именем «LiteVPN».");
                return false;
            }
            // Без ShellExecute: каждый аргумент передаётся отдельно через ArgumentList.
            var start = new ProcessStartInfo
            {
                FileName = copyExe,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            // Order matters: ParseMoveRequest takes the item after WaitFlag as the PID and the
            // item after ExeFlag as the path.
            start.ArgumentList.Add(MoverFlag);
            start.ArgumentList.Add(WaitFlag);
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add(ExeFlag);
            start.ArgumentList.Add(exe);
            foreach (var arg in ForwardedArguments(args))
                start.ArgumentList.Add(arg);
            if (Process.Start(start) is null)
            {
                outcome = RenameOutcome.Stuck(
                    "Не удалось запустить переезд на новое имя. Программа работает под прежним именем.");
                return false;
            }
            // True means the caller must exit. The copy waits on this PID before touching the exe.
            return true;
        }
        catch (Exception ex)
        {
            outcome = RenameOutcome.Stuck($"Переезд на новое имя не начался: {ex.Message}");
            return false;
        }
    }

    /// <summary>Копия exe во временной папке под новым именем; <c>null</c> — не вышло.</summary>
    static string? CopySelfToTemp(string exe)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), MoverPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var copy = Path.Combine(dir, "Luch.exe");
            File.Copy(exe, copy, overwrite: true);
            return copy;
        }
        catch
        {
            return null; // без копии переезда не будет — программа останется под прежним именем
        }
    }

    /// <summary>Что передать дальше: без ключей переезда и перезапуска (иначе цикл).</summary>
    static IEnumerable<string> ForwardedArguments(IEnumerable<string> args)
    {
        // Drops the flags that Launch adds and the mover flags. Forwarding them would make the
        // restarted program start another move.
        foreach (var arg in args)
            if (arg is not ("--relaunch" or "--renamed" or MoverFlag or WaitFlag or ExeFlag))
                yield return arg;
    }

    /// <summary>
    /// Удаляет временные папки копий, оставшиеся от прошлых переездов.
    /// </summary>
    public static void CleanupMovers()
    {
        try
        {
            // Only folders with the mover prefix are touched. A folder whose copy is still running
            // fails to delete and is skipped.
            foreach (var dir in Directory.EnumerateDirectories(Path.GetTempPath(), $"{MoverPrefix}*"))
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch
                {
                    // мусор в %TEMP% Windows уберёт сам
                }
        }
        catch
        {
            // нет доступа к временной папке — мусор никому не помеха
        }
    }

    // ---------- копия: переезд ----------

    /// <summary>Разбор запуска копии; <c>null</c> — это обыкновенный запуск, открывай дальше.</summary>
    public static MoveRequest? ParseMoveRequest(IReadOnlyList<string> args)
    {
        if (!args.Contains(MoverFlag))
            return null;
        int waitPid = 0;
        string? exe = null;
        var forward = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case MoverFlag:
                    continue;
                // A flag with no value after it falls to default and is forwarded as a plain
                // argument. A non-numeric PID leaves waitPid at 0, so WaitForExit only sleeps.
                case WaitFlag when i + 1 < args.Count:
                    int.TryParse(args[++i], out waitPid);
                    continue;
                case ExeFlag when i + 1 < args.Count:
                    exe = args[++i];
                    continue;
                default:
                    forward.Add(args[i]);
                    break;
            }
        }
        // Without an exe path the copy starts as a normal launch, even though the mover flag is
        // present.
        return string.IsNullOrWhiteSpace(exe)
            ? null
            : new MoveRequest(waitPid, exe, forward);
    }

    /// <summary>
    /// Сам переезд в копии: ждёт выхода программы, переименовывает exe и папку, переносит
    /// автозагрузку и ярлыки и запускает программу под новым именем.
    /// </summary>
    public static void RunAsMover(MoveRequest request)
    {
        // Must come first: the old exe cannot be renamed while it is still running.
        WaitForExit(request.WaitPid);
        var exe = request.OldExePath;
        var dir = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(dir))
            return;
        var moved = new List<string>();
        var currentExe = exe;
        if (ExeIsLegacy(exe))
        {
            var wanted = WantedExePath(exe);
            // If Luch.exe already exists it is not overwritten. It becomes the target, and
            // LiteVPN.exe stays where it is.
            if (File.Exists(wanted))
                currentExe = wanted!; // уже переехал (двойной запуск и подобное)
            else if (Retry(() => File.Move(exe, wanted!)))
            {
                currentExe = wanted!;
                moved.Add("файл");
            }
        }
        var currentDir = dir;
        var wantedDir = WantedDirPath(dir);
        // The folder moves after the file, so the exe path is rebuilt inside the new folder.
        // Example: "C:\Apps\LiteVPN\LiteVPN.exe" becomes "C:\Apps\LiteVPN\Luch.exe", then
        // "C:\Apps\Luch\Luch.exe". An existing "Luch" folder blocks the folder move.
        if (wantedDir is { Length: > 0 } && !Directory.Exists(wantedDir)
            && Retry(() => Directory.Move(dir, wantedDir)))
        {
            currentDir = wantedDir;
            currentExe = Path.Combine(wantedDir, Path.GetFileName(currentExe));
            moved.Add("папка");
        }
        // Автозагрузку и ярлыки — на новый путь.
        Autostart.AdoptLegacy(exe, currentExe);
        RepointShortcuts(exe, currentExe, currentDir);
        // Launches even when nothing moved, so the user gets the program back in either case.
        Launch(currentExe, request.Forward);
    }

    /// <summary>
    /// Ждёт выхода старой программы (не дольше <see cref="ExitBudget"/>) и ещё немного,
    /// пока система отпустит её файлы.
    /// </summary>
    static void WaitForExit(int pid)
    {
        if (pid > 0)
            try
            {
                using var p = Process.GetProcessById(pid);
                // If the timeout expires the move still proceeds; Retry absorbs a file that is
                // still locked.
                p.WaitForExit((int)ExitBudget.TotalMilliseconds);
            }
            catch
            {
                // уже закрылась — тем лучше
            }
        Thread.Sleep(400);
    }

    /// <summary>Повторяет перемещение, пока файл занят, но не дольше <see cref="RetryBudget"/>.</summary>
    static bool Retry(Action move)
    {
        // With 8 s and 200 ms pauses that is about 40 attempts.
        var deadline = DateTime.UtcNow + RetryBudget;
        while (true)
        {
            try
            {
                move();
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The deadline is checked only after a failure, so at least one attempt always
                // runs.
                if (DateTime.UtcNow >= deadline)
                    return false;
                Thread.Sleep(RetryDelayMs);
            }
            catch
            {
                // Other errors, such as a malformed path, will not change by waiting, so they are
                // not retried.
                return false;
            }
        }
    }

    static void Launch(string exe, IReadOnlyList<string> forward)
    {
        try
        {
            if (!File.Exists(exe))
                return; // exe нет — запускать нечего
            var start = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Path.GetTempPath(),
            };
            // Every launch here adds these two flags, and ForwardedArguments removes them so they
            // do not pile up.
            start.ArgumentList.Add("--relaunch");
            start.ArgumentList.Add("--renamed");
            foreach (var arg in forward)
                start.ArgumentList.Add(arg);
            Process.Start(start);
        }
        catch
        {
            // не запустилось — exe цел, пользователь запустит сам
        }
    }

    // ---------- ярлыки ----------

    /// <summary>
    /// Перекладывает ярлыки (меню «Пуск», рабочий стол, автозагрузка) на новый путь
    /// через WScript.Shell поздним связыванием, без interop-сборки. Возвращает число изменённых.
    /// </summary>
    static int RepointShortcuts(string oldExe, string newExe, string newDir)
    {
        // Nothing was renamed, so there is no reason to scan shortcuts.
        if (oldExe.Equals(newExe, StringComparison.OrdinalIgnoreCase))
            return 0;
        object? shell = null;
        int changed = 0;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return 0;
            shell = Activator.CreateInstance(shellType);
            if (shell is null)
                return 0;
            foreach (var root in ShortcutRoots())
            {
                int scanned = 0;
                foreach (var lnk in SafeEnumerate(root))
                {
                    // The cap is per root and bounds the number of COM calls on large Start menus.
                    if (++scanned > MaxShortcutsScanned)
                        break;
                    if (Repoint(shellType, shell, lnk, oldExe, newExe, newDir))
                        changed++;
                }
            }
        }
        catch
        {
            // ярлыки вторичны: exe и автозагрузку уже перенесли
        }
        finally
        {
            if (shell is not null)
                try
                {
                    // Releases the COM object now instead of leaving it to the finalizer.
                    Marshal.FinalReleaseComObject(shell);
                }
                catch
                {
                    // финализатор сам подчистит
                }
        }
        return changed;
    }

    /// <summary>Каталоги с ярлыками; недоступные пропускаются молча.</summary>
    static IEnumerable<string> ShortcutRoots()
    {
        // Автозагрузка, рабочий стол и меню «Пуск» — своего пользователя и общие.
        Environment.SpecialFolder[] specialFolders =
        {
            Environment.SpecialFolder.Startup,
            Environment.SpecialFolder.CommonStartup,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
        };
        foreach (var folder in specialFolders)
        {
            string path;
            try
            {
                path = Environment.GetFolderPath(folder);
            }
            catch
            {
                continue;
            }
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                yield return path;
        }
    }

    /// <summary>
    /// Все <c>.lnk</c> под корнем: недоступные каталоги и точки повторной обработки пропускаются,
    /// глубина поиска ограничена.
    /// </summary>
    static IEnumerable<string> SafeEnumerate(string root)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 4,
            AttributesToSkip = FileAttributes.ReparsePoint, // не ходим по связкам каталогов
        };
        // A yield return may not sit inside a try that has a catch, so only creating the
        // enumerator is guarded here.
        IEnumerable<string> all;
        try
        {
            all = Directory.EnumerateFiles(root, "*.lnk", options);
        }
        catch
        {
            yield break; // корень недоступен
        }
        foreach (var lnk in all)
            yield return lnk;
    }

    /// <summary>Перенацеливает один ярлык, если он ведёт на старый exe; совпадение по цели, имя ярлыка не трогаем.</summary>
    static bool Repoint(Type shellType, object shell, string lnk, string oldExe, string newExe, string newDir)
    {
        try
        {
            var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            if (link is null)
                return false;
            var type = link.GetType();
            if (type.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) is not string target
                || string.IsNullOrEmpty(target)
                || !Path.GetFullPath(target).Equals(Path.GetFullPath(oldExe), StringComparison.OrdinalIgnoreCase))
                return false;
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { newExe });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { newDir });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Луч" });
            // A failed save, for example without write access to the shared folders, counts as
            // unchanged.
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Сколько ждём выхода старой программы.</summary>
    static readonly TimeSpan ExitBudget = TimeSpan.FromSeconds(20);

    /// <summary>Сколько повторять перемещение, пока файл или папка заняты.</summary>
    static readonly TimeSpan RetryBudget = TimeSpan.FromSeconds(8);

    /// <summary>Пауза между попытками перемещения.</summary>
    const int RetryDelayMs = 200;

    /// <summary>Предел ярлыков, просматриваемых в одном каталоге.</summary>
    const int MaxShortcutsScanned = 600;

    /// <summary>Параметры запуска копии: PID старой программы, путь к её exe и пересылаемые аргументы.</summary>
    public sealed record MoveRequest(int WaitPid, string OldExePath, IReadOnlyList<string> Forward);
}
