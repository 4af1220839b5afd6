/*
 * Checks whether traffic gets through the tunnel: it connects on loopback to the core's probe
 * port, sends a plain HTTP GET and times how long the first bytes take to come back. Timeouts and
 * errors come back as a failed Result instead of being thrown; only a cancel from the caller's
 * token escapes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LiteVpn.Core;

namespace LiteVpn.Net;

/// <summary>
/// Проверка ответа через туннель: HTTP-запрос во входящий <c>probe</c> ядра, который ведёт к
/// <see cref="XrayConfigBuilder.ProbeHost"/>:80 через основной сервер.
/// </summary>
public static class TunnelProbe
{
    /// <summary>Итог проверки; Ms — время до первого байта ответа.</summary>
    public sealed record Result(bool Ok, int Ms, string Detail);

    public static async Task<Result> CheckAsync(int probePort, int timeoutMs = 8000, CancellationToken ct = default)
    {
        // A port of zero or less means the core has no probe inbound, so this returns at once with
        // Ms 0.
        if (probePort <= 0) return new(false, 0, "у ядра нет проверочного входа");
        // The linked source stops connect, write and read on either the caller's cancel or the
        // timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, probePort, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            var request = $"GET /generate_204 HTTP/1.1\r\nHost: {XrayConfigBuilder.ProbeHost}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request), cts.Token).ConfigureAwait(false);
            var buffer = new byte[64];
            // Only the first read is used. Any reply starting with "HTTP/" counts as success,
            // whatever its status code, so 64 bytes are enough.
            var read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
            var ms = (int)sw.ElapsedMilliseconds;
            // Ядро закрывает соединение без ответа, когда сервер недоступен.
            if (read == 0) return new(false, ms, "соединение закрыто без ответа");
            return Encoding.ASCII.GetString(buffer, 0, read).StartsWith("HTTP/", StringComparison.Ordinal)
                ? new(true, ms, "ответ получен")
                : new(false, ms, "непонятный ответ");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter sends only timeouts here; integer division rounds down, so 8000 ms reads
            // "8 с" and 2500 ms reads "2 с".
            return new(false, (int)sw.ElapsedMilliseconds, $"нет ответа за {timeoutMs / 1000} с");
        }
        catch (Exception ex)
        {
            return new(false, (int)sw.ElapsedMilliseconds, ex is SocketException ? "ядро не принимает проверочный запрос" : ex.Message);
        }
    }
}
