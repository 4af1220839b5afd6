using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteVpn.Core;

namespace LiteVpn.Net;

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";

    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    public List<UpdateAsset> Assets { get; set; } = new();

    public string? Released { get; set; }

    public string? MinVersion { get; set; }

    public List<string> Notes { get; set; } = new();

    public List<string> Remove { get; set; } = new();

    /// <summary>
    /// Gives one bulleted line per note, e.g. ["A", "B"] gives "•  A" and "•  B" on separate lines.
    /// With no notes, a fixed placeholder is shown.
    /// </summary>
    [JsonIgnore]
    public string NotesText => Notes.Count > 0
        ? string.Join(Environment.NewLine, Notes.Select(n => "•  " + n))
        : "Описание изменений не указано.";
}

public sealed class UpdateAsset
{
    public string Name { get; set; } = "";

    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    /// <summary>Как показать файл в окне обновления. Пусто — берём имя файла.</summary>
    public string? Label { get; set; }

    public bool Optional { get; set; }

    /// <summary>
    /// A blank or whitespace Label falls back to the file part of Name, so "bin/x.dll" shows as
    /// "x.dll".
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Label)
        ? Path.GetFileName(Name)
        : Label;
}

public sealed record StagedFile(string Name, string TempPath, string Sha256);

/// <summary>Итог одной попытки обновить клиент.</summary>
public sealed record UpdateResult(UpdateState State, UpdateInfo? Info, string Message);

/// <summary>Итог проверки обновления.</summary>
public enum UpdateState
{
    UpToDate,
    Available,
    Failed,
}

/// <summary>
/// Обновление программы: манифест <see cref="UpdateInfo"/>, загрузка с проверкой размера и
/// SHA-256, замена файлов в папке программы, добор недостающих и дополнительных файлов.
/// Скачанное ждёт в папке рядом с программой; туда же отодвигаются заменённые файлы.
/// </summary>
public static class UpdateService
{
    static readonly HttpClient Http = CreateClient();

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Скачанные файлы и отодвинутые старые; убирается при следующем запуске.</summary>
    static string StagingDir => Path.Combine(Paths.AppDir, "_update");

    static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Luch/" + AppInfo.Version);
        return http;
    }

    /// <summary>Куда ставится файл по его имени в манифесте, например «core/desktop-joiner.exe».</summary>
    static string Target(string name) => Path.Combine(Paths.AppDir, name);

    /// <summary>Имя exe самой программы в её папке.</summary>
    static string ExeName => Path.GetFileName(Environment.ProcessPath) is { Length: > 0 } n ? n : "Luch.exe";

    /// <summary>Читает манифест и сравнивает его версию с установленной.</summary>
    public static async Task<UpdateResult> CheckAsync(string manifestUrl, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(manifestUrl, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new UpdateResult(UpdateState.Failed, null,
                    $"Не удалось проверить обновления: сервер ответил {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
            if (info == null || !Version.TryParse(info.Version, out var latest))
                return new UpdateResult(UpdateState.Failed, null, "Не удалось проверить обновления: в ответе сервера нет версии.");
            // An unreadable own version counts as older, so the offered one can still be installed.
            return Version.TryParse(AppInfo.Version, out var current) && latest <= current
                ? new UpdateResult(UpdateState.UpToDate, info, $"Установлена последняя версия ({AppInfo.Version}).")
                : new UpdateResult(UpdateState.Available, info, $"Доступна версия {info.Version}.");
        }
        catch (Exception ex)
        {
            return new UpdateResult(UpdateState.Failed, null, "Не удалось проверить обновления: " + ex.Message);
        }
    }

    /// <summary>Скачивает саму программу. Текст показывается и при успехе.</summary>
    public static async Task<(StagedFile? File, string Message)> DownloadAsync(UpdateInfo info, IProgress<int> progress)
    {
        long done = 0;
        var (file, error) = await StageAsync(ExeName, info.Url, info.Sha256, info.Size,
            n => Report(progress, done += n, info.Size)).ConfigureAwait(false);
        return file == null
            ? (null, "Не удалось скачать обновление: " + error)
            : (file, $"Версия {info.Version} скачана.");
    }

    /// <summary>Скачивает файлы; при первой ошибке уже скачанные удаляются, и первый элемент — null.</summary>
    public static async Task<(List<StagedFile>? Staged, string Error)> DownloadAssetsAsync(
        IEnumerable<UpdateAsset> assets, IProgress<int> progress)
    {
        var list = assets.ToList();
        var total = list.Sum(a => a.Size);
        long done = 0;
        var staged = new List<StagedFile>();
        foreach (var asset in list)
        {
            var (file, error) = await StageAsync(asset.Name, asset.Url, asset.Sha256, asset.Size,
                n => Report(progress, done += n, total)).ConfigureAwait(false);
            if (file == null)
            {
                foreach (var s in staged) TryDelete(s.TempPath);
                return (null, $"Не удалось скачать {asset.Display}: {error}");
            }
            staged.Add(file);
        }
        return (staged, "");
    }

    static void Report(IProgress<int> progress, long done, long total)
        => progress.Report((int)Math.Clamp(done * 100 / Math.Max(1, total), 0, 100));

    /// <summary>Скачивает файл в папку загрузок и сверяет размер и SHA-256; null и причина — не вышло.</summary>
    static async Task<(StagedFile? File, string Error)> StageAsync(
        string name, string url, string sha256, long size, Action<int> onRead)
    {
        var temp = Path.Combine(StagingDir, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            Directory.CreateDirectory(StagingDir);
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    return (null, $"сервер ответил {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
                await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var dst = File.Create(temp);
                var buffer = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                    onRead(n);
                }
            }
            if (!await MatchesAsync(temp, sha256, size).ConfigureAwait(false))
            {
                TryDelete(temp);
                return (null, "файл не совпал с контрольной суммой — он повреждён или подменён.");
            }
            return (new StagedFile(name, temp, sha256), "");
        }
        catch (Exception ex)
        {
            TryDelete(temp);
            return (null, ex.Message);
        }
    }

    /// <summary>Размер и SHA-256 файла совпадают с указанными.</summary>
    static async Task<bool> MatchesAsync(string path, string sha256, long size)
    {
        await using var stream = File.OpenRead(path);
        if (stream.Length != size) return false;
        var hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        return Convert.ToHexString(hash).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ставит скачанные файлы на место. Прежний файл (и запущенный exe) сначала отодвигается в
    /// папку загрузок: Windows разрешает переместить запущенную программу, но не перезаписать.
    /// null — готово, иначе текст ошибки.
    /// </summary>
    public static string? InstallFiles(List<StagedFile> staged)
    {
        foreach (var file in staged)
        {
            var target = Target(file.Name);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                    File.Move(target, Path.Combine(StagingDir, Guid.NewGuid().ToString("N") + ".old"));
                File.Move(file.TempPath, target);
            }
            catch (Exception ex)
            {
                return $"Не удалось заменить {file.Name}: {ex.Message}";
            }
        }
        return null;
    }

    /// <summary>
    /// При запуске убирает то, что оставила прошлая установка: скачанное и отодвинутые старые
    /// файлы. Занятое (прежний exe ещё закрывается) останется до следующего раза.
    /// </summary>
    public static void CleanupAfterUpdate()
    {
        try
        {
            if (!Directory.Exists(StagingDir)) return;
            foreach (var file in Directory.EnumerateFiles(StagingDir))
                TryDelete(file);
            Directory.Delete(StagingDir);
        }
        catch
        {
            // папка не пуста или недоступна — уберём при следующем запуске
        }
    }

    /// <summary>Удаляет файлы, которые манифест перечисляет в <see cref="UpdateInfo.Remove"/>.</summary>
    public static void RemoveRetired(UpdateInfo info)
    {
        foreach (var name in info.Remove)
            TryDelete(Target(name));
    }

    public static UpdateAsset? FindAsset(UpdateInfo info, string name)
        => info.Assets.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Файла нет в папке программы.</summary>
    public static bool IsAbsent(UpdateAsset asset) => !File.Exists(Target(asset.Name));

    /// <summary>Файл на месте и совпадает с манифестом.</summary>
    public static async Task<bool> IsInstalledAsync(UpdateAsset asset)
        => !IsAbsent(asset) && await MatchesAsync(Target(asset.Name), asset.Sha256, asset.Size).ConfigureAwait(false);

    /// <summary>Файлы манифеста, которых нет или которые отличаются; дополнительные — только по просьбе.</summary>
    public static async Task<List<UpdateAsset>> MissingAssetsAsync(UpdateInfo info, bool includeOptional)
    {
        var missing = new List<UpdateAsset>();
        foreach (var asset in info.Assets.Where(a => includeOptional || !a.Optional))
            if (!await IsInstalledAsync(asset).ConfigureAwait(false))
                missing.Add(asset);
        return missing;
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* занят или нет доступа — не мешает */ }
    }
}
