using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace LiteVpn.Net;

/// <summary>
/// Системный прокси через HKCU: Chrome/Edge и большинство программ идут через Luch.
/// В бэкапе храним ТОЛЬКО то, что было у пользователя ДО подключения: бэкап пишется лишь
/// если его ещё нет, иначе при повторном включении бэкапил бы уже наш 127.0.0.1.
/// </summary>
public static class SystemProxy
{
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    // Дефолтный список исключений. <local> — короткие имена компьютеров
    // напрямую, минуя VPN: иначе не видны принтеры и сетевые папки локальной сети.
    public const string DefaultBypass =
        "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;" +
        "172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>";

    private static string BackupFile => Path.Combine(Core.Paths.DataDir, "proxy-backup.json");

    public static bool IsActive { get; private set; }

    private sealed record ProxyState(int Enable, string Server, string Override, string AutoConfigUrl);

    /// <summary>Включает системный прокси на 127.0.0.1:port.</summary>
    public static void Enable(int port, string? bypass = null) 
    {
        // Must run before any registry write so the backup holds the user's own settings. It is
        // skipped when a backup file already exists.
        SaveBackupIfAbsent();

        using var key = Registry.CurrentUser.OpenSubKey(RegPath, true)
            ?? throw new InvalidOperationException("Нет доступа к настройкам прокси Windows.");

        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"127.0.0.1:{port}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", bypass ?? DefaultBypass, RegistryValueKind.String);

        // AutoConfigURL (PAC) в HKCU перекрывает ручной прокси — иначе приложения
        // получили бы DIRECT, минуя наш.
        try
        {
            // A missing value is not an error here. Other failures are ignored so the change is
            // still announced.
            key.DeleteValue("AutoConfigURL", false);
        }
        catch
        {
        }

        Notify();
        // Set only after all writes succeed. If one throws, the backup file remains and
        // RestoreIfCrashed undoes the change at the next start.
        IsActive = true;
    }

    /// <summary>Выключает прокси, возвращая настройки к моменту первого включения.</summary>
    public static void Disable()
    {
        try
        {
            var backup = LoadBackup();
            using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (key is null) return;

            if (backup is not null)
            {
                key.SetValue("ProxyEnable", backup.Enable, RegistryValueKind.DWord);
                if (string.IsNullOrEmpty(backup.Server))
                    try { key.DeleteValue("ProxyServer", false); } catch { }
                else
                    key.SetValue("ProxyServer", backup.Server, RegistryValueKind.String);

                if (string.IsNullOrEmpty(backup.Override))
                    try { key.DeleteValue("ProxyOverride", false); } catch { }
                else
                    key.SetValue("ProxyOverride", backup.Override, RegistryValueKind.String);

                // Enable deleted AutoConfigURL, so it is written back only when the user had one.
                if (!string.IsNullOrEmpty(backup.AutoConfigUrl))
                    key.SetValue("AutoConfigURL", backup.AutoConfigUrl, RegistryValueKind.String);
            }
            else
            {
                // бэкапа нет — просто выключаем
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                try { key.DeleteValue("ProxyServer", false); } catch { }
            }

            Notify();
        }
        finally
        {
            // Runs even after an early return or an exception, so the next Enable takes a fresh
            // backup of the registry.
            IsActive = false;
            try { if (File.Exists(BackupFile)) File.Delete(BackupFile); } catch { }
        }
    }

    /// <summary>
    /// Вызывается при старте: если бэкап прокси остался с прошлого сеанса (было
    /// аварийное завершение) — восстанавливает настройки, чтобы прокси не залип.
    /// </summary>
    public static bool RestoreIfCrashed()
    {
        if (!File.Exists(BackupFile)) return false;
        Disable();
        return true;
    }

    private static void SaveBackupIfAbsent()
    {
        if (File.Exists(BackupFile)) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            // Absent values are stored as 0 or "", which Disable treats as "delete" rather than
            // writing empty strings.
            var state = new ProxyState(
                Enable: Convert.ToInt32(key?.GetValue("ProxyEnable") ?? 0),
                Server: key?.GetValue("ProxyServer")?.ToString() ?? "",
                Override: key?.GetValue("ProxyOverride")?.ToString() ?? "",
                AutoConfigUrl: key?.GetValue("AutoConfigURL")?.ToString() ?? "");
            // If this write fails, Disable finds no backup and just switches the proxy off.
            File.WriteAllText(BackupFile, JsonSerializer.Serialize(state));
        }
        catch { }
    }

    private static ProxyState? LoadBackup()
    {
        try
        {
            return File.Exists(BackupFile)
                ? JsonSerializer.Deserialize<ProxyState>(File.ReadAllText(BackupFile))
                : null;
        }
        catch { return null; }
    }

    private static void Notify()
    {
        // Tells running WinINet clients the settings changed, then makes them reload the registry
        // values.
        Core.Native.InternetSetOption(IntPtr.Zero, Core.Native.INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
        Core.Native.InternetSetOption(IntPtr.Zero, Core.Native.INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
    }
}
