/*
 * Checks whether a local TCP port is usable and picks one: IsFree rejects out-of-range ports,
 * ports among the OS's active TCP listeners and ports where a loopback listener fails to start;
 * Pick scans upward from a clamped preferred port.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LiteVpn.Core;

public static class FreePort
{
    /// <summary>Свободен ли порт: сначала слушатели ОС, затем пробная привязка к loopback.</summary>
    public static bool IsFree(int port)
    {
        if (port is < 1 or > 65535) return false;
        try
        {
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port)) return false;
            using var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>0, если за maxAttempts свободного порта не нашлось.</summary>
    public static int Pick(int preferred, int maxAttempts = 20)
    {
        // A preferred port of 80 clamps to 1025, so the default 20 attempts try 1025 through 1044.
        var start = Math.Clamp(preferred, 1025, 65000);
        for (var i = 0; i < maxAttempts; i++)
        {
            var p = start + i;
            if (p > 65500) break;
            if (IsFree(p)) return p;
        }
        return 0;
    }
}
