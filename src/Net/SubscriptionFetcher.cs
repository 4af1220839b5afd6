/*
 * Downloads a subscription over HTTP, either directly or through the tunnel's local SOCKS5 port,
 * and turns every failure into a SubscriptionResult with an error text. Only cancellation by the
 * caller is thrown. When the response carries a subscription-userinfo header, ReadUserInfo parses
 * its traffic counters and Unix expiry time into a SubInfo. SubInfo.Describe then turns that into
 * one line of text.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace LiteVpn.Net;

/// <summary>Сведения, которые панели пользовательских подписок передают в заголовке subscription-userinfo.</summary>
public sealed record SubInfo(long? Upload, long? Download, long? Total, DateTime? Expire)
{
    /// <summary>Короткая строка для списка серверов: «трафик: 3,2 ГБ из 30 ГБ · осталось дней: 12».</summary>
    public string Describe()
    {
        var parts = new List<string>();
        // If Total is set, the line shows used of total. For example, upload plus download of
        // 3,435,973,837 bytes with a 30 GiB total gives "3.2 ГБ из 30 ГБ". Without a total, the
        // usage is shown only if it is non-zero.
        if (Total is > 0)
            parts.Add($"трафик: {Bytes((Upload ?? 0) + (Download ?? 0))} из {Bytes(Total!.Value)}");
        else if ((Upload ?? 0) + (Download ?? 0) > 0)
            parts.Add($"трафик: {Bytes((Upload ?? 0) + (Download ?? 0))}");
        if (Expire is { } exp)
        {
            // Days are measured against local time and truncated, so 12.7 days shows as 12. Any
            // negative value shows as expired.
            var left = (exp - DateTime.Now).TotalDays;
            parts.Add(left < 0 ? "срок истёк" : $"осталось дней: {(int)left}");
        }
        return string.Join(" · ", parts);
    }

    private static string Bytes(long b)
    {
        const double kb = 1024, mb = kb * 1024, gb = mb * 1024, tb = gb * 1024;
        // Binary units are used: the largest unit the value reaches is chosen, with kilobytes as
        // the floor even for values under 1 KiB.
        return b >= tb ? $"{b / tb:0.##} ТБ"
             : b >= gb ? $"{b / gb:0.##} ГБ"
             : b >= mb ? $"{b / mb:0.#} МБ"
             : $"{b / kb:0.#} КБ";
    }
}

/// <summary>Содержимое подписки и её заголовки, если они были.</summary>
public sealed record SubscriptionResult(string Body, SubInfo? Info, string? Error = null,
                                        bool CertificateError = false);

/// <summary>
/// Скачивает подписку по ссылке — напрямую или через локальный SOCKS-порт тоннеля.
/// </summary>
public static class SubscriptionFetcher
{
    public static bool LooksLikeUrl(string text)
    {
        // Null is treated as empty. Text containing a space or newline is rejected even if it
        // starts with a scheme, so pasted multi-line content is not taken as a link.
        var t = (text ?? "").Trim();
        return (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            && !t.Contains(' ') && !t.Contains('\n');
    }

    public static async Task<SubscriptionResult> FetchAsync(
        string url, bool ignoreCertificateErrors, int? proxyPort = null,
        CancellationToken ct = default)
    {
        using var handler = new HttpClientHandler();
        if (ignoreCertificateErrors)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        // A null, zero or negative port means a direct connection.
        if (proxyPort is { } pp && pp > 0)
        {
            // через тоннель: подписка качается через локальный SOCKS-порт
            handler.Proxy = new WebProxy($"socks5://127.0.0.1:{pp}");
            handler.UseProxy = true;
        }
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Luch/1.0");

        try
        {
            // The whole body is buffered as a string. A non-success status returns an error text
            // built from the status code and reason instead of throwing.
            using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new SubscriptionResult("", null,
                    $"сервер ответил {(int)resp.StatusCode} ({resp.ReasonPhrase})");
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new SubscriptionResult(body, ReadUserInfo(resp));
        }
        catch (HttpRequestException ex) when (IsCertificateProblem(ex))
        {
            return new SubscriptionResult("", null, "сертификат сервера не прошёл проверку", true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // отмена вызывающим — не таймаут, пробрасываем
        }
        catch (TaskCanceledException)
        {
            return new SubscriptionResult("", null, "истекло время ожидания ответа");
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because it usually names the underlying
            // socket or proxy error.
            return new SubscriptionResult("", null, ex.InnerException?.Message ?? ex.Message);
        }
    }

    private static bool IsCertificateProblem(Exception ex)
    {
        // The whole inner-exception chain is checked. It matches either an AuthenticationException
        // or a message containing "certificate", "SSL" or its Russian word, ignoring case.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is AuthenticationException) return true;
            var msg = e.Message;
            if (msg.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("сертификат", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Заголовок вида «upload=123; download=456; total=789; expire=1722218257».
    /// expire — десятичное число Unix-секунд.
    /// </summary>
    private static SubInfo? ReadUserInfo(HttpResponseMessage resp)
    {
        // The header is searched among response headers first, then content headers. If it is in
        // neither, null is returned.
        if (!resp.Headers.TryGetValues("subscription-userinfo", out var values)
            && !resp.Content.Headers.TryGetValues("subscription-userinfo", out values))
            return null;
        var raw = string.Join("; ", values);

        long? Get(string key)
        {
            // Each key is matched anywhere in the joined text, with optional spaces around the
            // equals sign. A missing key, or digits too large for long, gives null.
            var m = Regex.Match(raw, key + @"\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return m.Success && long.TryParse(m.Groups[1].Value, out var v) ? v : null;
        }

        var expire = Get("expire");
        // An expire value of zero or missing leaves the expiry empty. Otherwise it is read as Unix
        // seconds and converted to local time.
        DateTime? when = expire is > 0 ? DateTimeOffset.FromUnixTimeSeconds(expire.Value).LocalDateTime : null;
        return new SubInfo(Get("upload"), Get("download"), Get("total"), when);
    }
}
