using System.Diagnostics;
using Microsoft.Win32;

namespace LiteVpn.Core;

/// <summary>
/// Автозапуск при входе в Windows. Из-под администратора — задача планировщика с наивысшими
/// правами (режиму TUN не нужен запрос UAC), иначе — запись в ключе Run пользователя.
/// </summary>
public static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string EntryName = "Luch";

    /// <summary>Есть ли автозапуск в любом из двух видов.</summary>
    public static bool IsEnabled() => TaskExists() || RunValue(EntryName) is not null;

    /// <summary>Включает или выключает автозапуск; false — не удалось.</summary>
    public static bool Set(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                DeleteRunValue(EntryName);
                if (TaskExists()) Schtasks("/Delete", "/TN", EntryName, "/F");
                _task = default;
                return !IsEnabled();
            }
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            _task = default;
            // Из-под администратора — задача с наивысшими правами, а запись Run убираем: иначе два запуска.
            if (Elevation.IsAdministrator
                && Schtasks("/Create", "/TN", EntryName, "/TR", $"\"{exe}\"", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F"))
            {
                DeleteRunValue(EntryName);
                return true;
            }
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(EntryName, $"\"{exe}\"", RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Текст значка в настройках.</summary>
    public static string Badge() => BadgeIsWeak() ? "автозапуск без прав администратора" : "автозапуск";

    /// <summary>Автозапуск есть, но без прав администратора: режиму TUN при входе понадобится запрос UAC.</summary>
    public static bool BadgeIsWeak() => !TaskExists() && RunValue(EntryName) is not null;

    /// <summary>Пояснение к значку: «Автозапуск {Describe()}.».</summary>
    public static string Describe() =>
        TaskExists() ? "при входе в Windows, с правами администратора"
        : RunValue(EntryName) is not null ? "при входе в Windows, без прав администратора — режим TUN запросит их при запуске"
        : "выключен";

    /// <summary>Осталась запись автозапуска прежнего exe «LiteVPN».</summary>
    public static bool LegacyExists() => RunValue(AppInfo.LegacyName) is not null;

    /// <summary>После переезда: запись «LiteVPN» заменяется записью нового имени на новый exe.</summary>
    public static void AdoptLegacy(string oldExe, string newExe)
    {
        try
        {
            // A legacy entry pointing at another program is left alone.
            if (RunValue(AppInfo.LegacyName) is not { } value
                || !value.Contains(oldExe, StringComparison.OrdinalIgnoreCase)) return;
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(EntryName, $"\"{newExe}\"", RegistryValueKind.String);
            key.DeleteValue(AppInfo.LegacyName, throwOnMissingValue: false);
        }
        catch
        {
            // запись осталась прежней — автозапуск включат заново в настройках
        }
    }

    static string? RunValue(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(name) as string;
        }
        catch
        {
            return null;
        }
    }

    static void DeleteRunValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// Последний ответ schtasks: одна отрисовка настроек спрашивает о задаче до четырёх раз подряд,
    /// и каждый раз это запуск процесса в потоке окна. Set забывает ответ.
    /// </summary>
    static (DateTime At, bool Exists) _task;

    static bool TaskExists()
    {
        if (DateTime.UtcNow - _task.At < TimeSpan.FromSeconds(2)) return _task.Exists;
        var exists = Schtasks("/Query", "/TN", EntryName);
        _task = (DateTime.UtcNow, exists);
        return exists;
    }

    /// <summary>schtasks.exe с аргументами; true — код выхода 0.</summary>
    static bool Schtasks(params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            if (p is null) return false;
            // A hung scheduler must not freeze the settings page.
            if (!p.WaitForExit(5000)) return false;
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
