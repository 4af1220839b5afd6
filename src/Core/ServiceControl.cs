/*
 * Queries, starts and stops Windows services through the service control manager using Native
 * P/Invoke calls. Query reports whether a service exists and is running. Start and Stop both go
 * through Change. Change opens the manager and the service and returns at once if the service is
 * already in the target state. Otherwise it sends the command and polls Status every 250 ms until
 * the target state or the deadline. Status reads the current state from QueryServiceStatusEx, and
 * Explain turns Win32 codes into user-facing messages. Handles are closed in finally, the service
 * before the manager.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LiteVpn.Core;

/// <summary>Состояние службы по service control manager.</summary>
public readonly record struct ServiceState(bool Exists, bool Running, uint RawState, int Win32Error);

public static class ServiceControl
{
    /// <summary>
    /// Only the connect right is requested from the manager; rights on the service itself are
    /// requested in OpenServiceW.
    /// </summary>
    private const uint ScManagerConnect = 1;

    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

    /// <summary>Отсутствие службы (ERROR_SERVICE_DOES_NOT_EXIST) отличается от прочих ошибок её открытия: при них служба считается существующей, а код ошибки попадает в Win32Error.</summary>
    public static ServiceState Query(string name)
    {
        var scm = IntPtr.Zero;
        var svc = IntPtr.Zero;
        try
        {
            scm = Native.OpenSCManagerW(null, null, ScManagerConnect);
            if (scm == IntPtr.Zero) return new(false, false, 0, Marshal.GetLastWin32Error());
            svc = Native.OpenServiceW(scm, name, Native.SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero)
            {
                var w = Marshal.GetLastWin32Error();
                // A missing service gives Exists false, while any other failure, such as 5 for
                // access denied, gives Exists true with that code.
                return new(w != Native.ERROR_SERVICE_DOES_NOT_EXIST, false, 0, w);
            }
            // If the status query fails after the service opened, the service still counts as
            // existing but not running, with the last error code.
            return Status(svc, out var state) ? new(true, state == Native.SERVICE_RUNNING, state, 0) : new ServiceState(true, false, 0, Marshal.GetLastWin32Error());
        }
        catch (Exception ex)
        {
            // Исключение .NET не переводится в код Win32, и Explain обязан ответить иначе, чем успехом.
            return new(false, false, 0, ex.HResult);
        }
        finally
        {
            if (svc != IntPtr.Zero) Native.CloseServiceHandle(svc);
            if (scm != IntPtr.Zero) Native.CloseServiceHandle(scm);
        }
    }

    /// <summary>ok, иначе причина; 1062 «уже остановлена» и уже достигнутое состояние признаются успехом.</summary>
    public static (bool Ok, string Message) Stop(string name, TimeSpan wait) =>
        Change(name, Native.SERVICE_STOP, Native.SERVICE_STOPPED, wait, stop: true);

    /// <summary>
    /// Works like Stop, except that ERROR_SERVICE_ALREADY_RUNNING from StartServiceW and an already
    /// running service count as success.
    /// </summary>
    public static (bool Ok, string Message) Start(string name, TimeSpan wait) =>
        Change(name, Native.SERVICE_START, Native.SERVICE_RUNNING, wait, stop: false);

    private static (bool Ok, string Message) Change(string name, uint access, uint target, TimeSpan wait, bool stop)
    {
        var scm = IntPtr.Zero;
        var svc = IntPtr.Zero;
        try
        {
            scm = Native.OpenSCManagerW(null, null, ScManagerConnect);
            if (scm == IntPtr.Zero) return (false, Explain(Marshal.GetLastWin32Error()));
            // Query-status access is added so that the early state check and the polling after the
            // command can read the state.
            svc = Native.OpenServiceW(scm, name, access | Native.SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero) return (false, Explain(Marshal.GetLastWin32Error()));

            // If the service is already in the target state, this is success and no command is
            // sent.
            if (Status(svc, out var state) && state == target) return (true, "");

            if (stop)
            {
                var st = new Native.SERVICE_STATUS();
                if (!Native.ControlService(svc, Native.SERVICE_CONTROL_STOP, ref st))
                {
                    var w = Marshal.GetLastWin32Error();
                    return w == Native.ERROR_SERVICE_NOT_ACTIVE ? (true, "") : (false, Explain(w));
                }
            }
            else if (!Native.StartServiceW(svc, 0, null))
            {
                var w = Marshal.GetLastWin32Error();
                return w == Native.ERROR_SERVICE_ALREADY_RUNNING ? (true, "") : (false, Explain(w));
            }

            // The deadline starts after the command is sent, and each poll sleeps before checking.
            // A 5-second wait therefore gives about 20 checks, the first one 250 ms in. A zero
            // wait skips polling and reports a timeout.
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(Poll);
                if (Status(svc, out var s) && s == target) return (true, "");
            }
            // Время ожидания вышло: служба так и не перешла в нужное состояние.
            return (false, stop ? "служба не остановилась за отведённое время" : "служба не запустилась за отведённое время");
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure, with its message as the reason.
            return (false, ex.Message);
        }
        finally
        {
            if (svc != IntPtr.Zero) Native.CloseServiceHandle(svc);
            if (scm != IntPtr.Zero) Native.CloseServiceHandle(scm);
        }
    }

    private static bool Status(IntPtr service, out uint state)
    {
        state = 0;
        // The buffer is sized exactly to SERVICE_STATUS_PROCESS, and the bytes-needed output is
        // ignored.
        var size = (uint)Marshal.SizeOf<Native.SERVICE_STATUS_PROCESS>();
        var buf = Marshal.AllocHGlobal((int)size);
        try
        {
            // On failure, state stays 0 and false is returned, which Change treats as not yet in
            // the target state.
            if (!Native.QueryServiceStatusEx(service, Native.SC_STATUS_PROCESS_INFO, buf, size, out _)) return false;
            state = Marshal.PtrToStructure<Native.SERVICE_STATUS_PROCESS>(buf).dwCurrentState;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>Код Win32 → сообщение; неизвестные коды описываются системным текстом Win32Exception.</summary>
    public static string Explain(int win32) => win32 switch
    {
        0 => "",
        5 => "недостаточно прав — перезапустите «Луч» от имени администратора",
        Native.ERROR_SERVICE_DOES_NOT_EXIST => "служба не найдена",
        Native.ERROR_DEPENDENT_SERVICES_RUNNING => "от службы зависят другие — остановите их сначала",
        1052 => "служба не принимает команду остановки в текущем состоянии",
        Native.ERROR_SERVICE_REQUEST_TIMEOUT => "служба не ответила вовремя",
        Native.ERROR_SERVICE_ALREADY_RUNNING => "служба уже работает",
        Native.ERROR_SERVICE_DISABLED => "служба отключена в системе",
        Native.ERROR_SERVICE_NOT_ACTIVE => "служба уже остановлена",
        _ => new Win32Exception(win32).Message,
    };
}
