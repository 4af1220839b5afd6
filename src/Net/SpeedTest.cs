/*
 * Measures tunnel throughput by sending HTTP traffic through the local SOCKS5 port, first download
 * and then upload, each capped by the same time budget. RunAsync runs the two measurements in
 * sequence and passes the download figure into the upload step, so progress reports during upload
 * still show it. Each measurement builds its own client, counts bytes against a Stopwatch and
 * converts the result with Mbps. A measurement returns -1 on any failure. Cancellation by the
 * caller is rethrown instead.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LiteVpn.Net;

/// <summary>Результат замера в Мегабитах в секунду; для не удавшегося измерения — -1.</summary>
public readonly record struct SpeedResult(double DownMbps, double UpMbps)
{
    /// <summary>Замер ещё не велся.</summary>
    public static readonly SpeedResult None = new(-1, -1);
}

/// <summary>Замер скорости через тоннель: скачивание и отдача раздачи Cloudflare, идущие от имени самого VPN.</summary>
public static class SpeedTest
{
    private const string DownUrl = "https://speed.cloudflare.com/__down?bytes=";
    private const string UpUrl = "https://speed.cloudflare.com/__up";

    /// <summary>Время на каждое из направлений.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(7);

    /// <summary>Размер запроса на скачивание: заведомо больше того, что успеет пройти за отведённое время.</summary>
    private const long DownChunk = 20L * 1024 * 1024;

    /// <summary>
    /// Buffer size used both for each download read and for each upload write.
    /// </summary>
    private const int ChunkSize = 64 * 1024;

    public static async Task<SpeedResult> RunAsync(
        int socksPort, IProgress<SpeedResult>? progress, CancellationToken token)
    {
        // Download runs first, and upload starts only after it returns. Its speed is then reported
        // with -1 for upload, which marks upload as not yet measured.
        var down = await MeasureDownAsync(socksPort, progress, token).ConfigureAwait(false);
        progress?.Report(new SpeedResult(down, -1));
        var up = await MeasureUpAsync(socksPort, down, progress, token).ConfigureAwait(false);
        return new SpeedResult(down, up);
    }

    /// <summary>
    /// Creates a new client for each measurement, with the given port as a SOCKS5 proxy on
    /// loopback. The caller disposes it, which disposes the handler too.
    /// </summary>
    private static HttpClient Client(int socksPort)
    {
        return new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}"),
            UseProxy = true,
            AllowAutoRedirect = true,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
        })
        {
            // длительность ограничивает токен отмены с бюджетом, а не таймаут клиента
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Скачивание. Запрос большой, читаем пока не выйдет бюджет; соединение рвём сразу,
    /// мы берём только то, что успели. Скорость — по байтам, реально прошедшим за это время.
    /// </summary>
    private static async Task<double> MeasureDownAsync(
        int socksPort, IProgress<SpeedResult>? progress, CancellationToken token)
    {
        try
        {
            using var http = Client(socksPort);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The hard stop is 7 + 10 = 17 seconds. The loops stop themselves at 7 seconds, so
            // this only ends a read or connect that stops responding. Its cancellation is not the
            // caller's token, so it lands in the general catch and yields -1.
            cts.CancelAfter(Budget + TimeSpan.FromSeconds(10));  // страховка от зависшего запроса

            var buffer = new byte[ChunkSize];
            long total = 0;
            var clock = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;

            // The outer loop asks for another 20 MiB body whenever one finishes before the budget
            // runs out. The total keeps counting across requests.
            while (clock.Elapsed < Budget)
            {
                using var response = await http.GetAsync(
                    DownUrl + DownChunk, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                while (clock.Elapsed < Budget)
                {
                    var read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                    // A read of zero means this response body has ended. Control returns to the
                    // outer loop for a new request.
                    if (read <= 0) break;
                    total += read;

                    // Progress is reported at most once every 250 ms, so the reporter is not
                    // called for every 64 KiB read.
                    if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                    {
                        lastReport = clock.Elapsed;
                        progress?.Report(new SpeedResult(Mbps(total, clock.Elapsed), -1));
                    }
                }
                // если ответ кончился раньше бюджета, запрашиваем следующий кусок
            }
            clock.Stop();
            // If no bytes arrived, the result is -1 and not 0. For example, 8,750,000 bytes over 7
            // s gives 10 Mbps.
            return total > 0 ? Mbps(total, clock.Elapsed) : -1;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter matches only when the caller's token is cancelled. Budget timeouts and
            // network errors fall through to the catch below.
            throw; // отмена замера — пробрасываем, чтобы замер закончился молча, а не записался как ошибка сети
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Отдача. Пишем в тело запроса кусками, пока не выйдет бюджет;
    /// скорость — по байтам, записанным в поток, за время до получения ответа.
    /// </summary>
    private static async Task<double> MeasureUpAsync(
        int socksPort, double downMbps, IProgress<SpeedResult>? progress, CancellationToken token)
    {
        try
        {
            using var http = Client(socksPort);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(Budget + TimeSpan.FromSeconds(10));
            var clock = Stopwatch.StartNew();
            long total = 0;

            // The delegate writes the same 64 KiB buffer repeatedly until the budget elapses,
            // adding to total after each write. The clock keeps running until PostAsync returns,
            // so waiting for the response is counted in the elapsed time.
            using var content = new PushStreamContent(async stream =>
            {
                var chunk = new byte[ChunkSize];
                while (clock.Elapsed < Budget)
                {
                    await stream.WriteAsync(chunk, cts.Token).ConfigureAwait(false);
                    total += chunk.Length;
                }
                await stream.FlushAsync(cts.Token).ConfigureAwait(false);
            });

            progress?.Report(new SpeedResult(downMbps, -1));
            using var response = await http.PostAsync(UpUrl, content, cts.Token).ConfigureAwait(false);
            clock.Stop();
            return total > 0 ? Mbps(total, clock.Elapsed) : -1;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// The result is in decimal megabits: bytes × 8 / seconds / 1,000,000. A zero or negative
    /// elapsed time returns 0 rather than dividing by zero.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed.TotalSeconds <= 0 ? 0 : (bytes * 8.0) / elapsed.TotalSeconds / 1_000_000;

    /// <summary>Тело запроса, которое переданный делегат пишет прямо в поток.</summary>
    private sealed class PushStreamContent : HttpContent
    {
        private readonly Func<Stream, Task> _writer;

        public PushStreamContent(Func<Stream, Task> writer)
        {
            _writer = writer;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            _writer(stream);

        /// <summary>
        /// Returning false leaves the body length unknown, so the delegate can write for as long as
        /// the budget lasts.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
