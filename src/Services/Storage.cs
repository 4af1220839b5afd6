/*
 * Stores values as indented JSON files. Load returns the caller's fallback when the file is
 * missing, blank or unreadable. Save writes a ".tmp" sibling first and then swaps it in. A file
 * that fails to load is renamed aside with its exception text, so the next Save finds no target
 * and creates a fresh file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiteVpn.Services;

/// <summary>JSON‑хранилище в пользовательской папке (без прав администратора).</summary>
public static class Storage
{
    /// <summary>
    /// Enums are written as names, and property names match case-insensitively on read, so
    /// hand-edited casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    public static T Load<T>(string path, Func<T> fallback)
    {
        try
        {
            if (!File.Exists(path)) return fallback();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return fallback();
            // A JSON literal null deserializes to null and also yields the fallback.
            return JsonSerializer.Deserialize<T>(text, Options) ?? fallback();
        }
        catch (Exception ex)
        {
            // файл повреждён или прочитан во время записи — не затираем, а переименовываем
            TryQuarantine(path, ex);
            return fallback();
        }
    }

    public static void Save<T>(string path, T value)
    {
        var json = JsonSerializer.Serialize(value, Options);
        // The temp file sits beside the target, so Replace or Move stays in one directory.
        var temp = path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        // атомарная замена — файл настроек никогда не остаётся полузаписанным
        if (File.Exists(path))
            File.Replace(temp, path, null);
        else
            File.Move(temp, path);
    }

    private static void TryQuarantine(string path, Exception ex)
    {
        try
        {
            // причину пишем рядом: иначе «[]» и повреждённый файл неразличимы
            var quarantine = $"{path}.broken-{DateTime.Now:yyyyMMdd-HHmmss}";
            // If renaming fails, the swallowed exception leaves the broken file in place.
            File.Move(path, quarantine);
            File.WriteAllText(quarantine + ".txt", ex.ToString());
        }
        catch { }
    }
}
