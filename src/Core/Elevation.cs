using System.Diagnostics;
using System.Security.Principal;

namespace LiteVpn.Core;

/// <summary>Проверка и получение прав администратора.</summary>
public static class Elevation
{
    /// <summary>Запущены ли мы с правами администратора. Проверяется один раз за сессию.</summary>
    public static bool IsAdministrator => _isAdmin.Value;

    /// <summary>
    /// Lazy caches the first answer for the life of the process. An identity query that throws is
    /// cached as false.
    /// </summary>
    private static readonly Lazy<bool> _isAdmin = new(() =>
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    });

    /// <summary>
    /// Перезапустить себя с правами администратора. При согласии пользователя запустит новый процесс и вернёт <c>true</c>
    /// (вызывающему коду нужно завершиться), при отказе от UAC или ошибке — вернёт <c>false</c>.
    /// </summary>
    public static bool RelaunchElevated(string? extraArgs = null)
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without the executable path there is nothing to relaunch.
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }
            // The "runas" verb takes effect only with UseShellExecute = true. The new process is
            // not waited for.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = extraArgs ?? "",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Paths.AppDir,
            });
            // true means the elevated copy was started. The current process keeps running until
            // the caller exits.
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Пользователь отменил запрос UAC — не считаем это ошибкой.
            return false;
        }
        catch
        {
            return false;
        }
    }
}
