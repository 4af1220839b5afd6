using System.Text;

namespace LiteVpn.Core;

/// <summary>Чтение и обрезка файлов категорий v2ray-геобаз (<c>geosite.dat</c>, <c>geoip.dat</c>).</summary>
/// <remarks>
/// Формат тривиален: файл — это сообщение <c>GeoSiteList</c>/<c>GeoIPList</c>, в котором
/// <c>repeated</c>-поле 1 в обоих случаях и есть список категорий, а внутри категории
/// первое поле — её имя. Библиотек для этого не нужно: хватает разбора Varint.
/// </remarks>
public static class GeoDat
{
    /// <summary>Имена категорий, присутствующих в файле.</summary>
    /// <param name="path">Путь к geosite.dat или geoip.dat.</param>
    public static HashSet<string> Categories(string path)
    {
        // Names compare case-insensitively, matching the comparison Trim uses.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
        {
            return names;
        }
        try
        {
            foreach (var (name, _, _) in Records(File.ReadAllBytes(path)))
            {
                names.Add(name);
            }
        }
        catch
        {
            // Any read or parse failure gives an empty set, just like a missing file.
            return new HashSet<string>();
        }
        return names;
    }

    /// <summary>
    /// Оставить в <paramref name="destination"/> только категории из <paramref name="keep"/>.
    /// Записи нужных категорий копируются из <paramref name="source"/> байт в байт.
    /// </summary>
    /// <returns>Имена из <paramref name="keep"/>, которых в файле не оказалось.</returns>
    public static List<string> Trim(string source, string destination, IEnumerable<string> keep)
    {
        var wanted = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var data = File.ReadAllBytes(source);
        // The destination is overwritten even if no wanted category is found. In that case it ends
        // up empty.
        using (var output = File.Create(destination))
        {
            foreach (var (name, offset, total) in Records(data))
            {
                if (wanted.Contains(name))
                {
                    found.Add(name);
                    // Tag, length and body are copied together in source order. Concatenated
                    // field-1 records still form a valid list.
                    output.Write(data, offset, total);
                }
            }
        }
        // The names that were asked for but not found, sorted.
        return wanted.Except(found, StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
    }

    /// <summary>Размер каждой категории в байтах. Для подсказки в окне.</summary>
    public static Dictionary<string, long> Sizes(string path)
    {
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, _, total) in Records(File.ReadAllBytes(path)))
        {
            // A name that appears in several records gets the sum of their sizes.
            sizes[name] = sizes.GetValueOrDefault(name) + total;
        }
        return sizes;
    }

    /// <summary>Категории файла: имя и смещение с полной длиной записи.</summary>
    private static IEnumerable<(string Name, int Offset, int Total)> Records(byte[] data)
    {
        int i = 0;
        while (i < data.Length)
        {
            int start = i;
            ulong tag = ReadVarint(data, ref i);
            ulong field = tag >> 3;
            // A top-level tag that is not length-delimited stops enumeration. Records already
            // yielded stay valid.
            if ((tag & 7) != 2)
            {
                yield break;          // в обоих списках нет полей иного типа на верхнем уровне
            }
            // A length that turns negative after the cast, or runs past the end of the data, also
            // stops enumeration.
            int length = (int)ReadVarint(data, ref i);
            if (length < 0 || i + length > data.Length)
            {
                yield break;
            }
            if (field == 1)
            {
                var name = ReadName(data, i, length);
                // A category whose name can't be read is never yielded, so Trim never copies it.
                if (name != null)
                {
                    // The offset and total include the tag and length prefix. For example, tag
                    // 0x0A followed by length bytes 0x96 0x01 (150) at start 0 gives a body at 3
                    // and a total of 153.
                    yield return (name, start, i + length - start);
                }
            }
            i += length;
        }
    }

    /// <summary>Поле 1 категории — её имя. Остальной разбор не нужен.</summary>
    private static string? ReadName(byte[] data, int offset, int length)
    {
        // Returns the first field-1 string. Group wire types 3 and 4 fall through to the
        // invalid-tag branch.
        int i = offset, end = offset + length;
        while (i < end)
        {
            ulong tag = ReadVarint(data, ref i);
            ulong field = tag >> 3;
            switch (tag & 7)
            {
                case 0:
                    ReadVarint(data, ref i);
                    break;
                case 1:
                    i += 8;
                    break;
                case 5:
                    i += 4;
                    break;
                case 2:
                {
                    int size = (int)ReadVarint(data, ref i);
                    if (size < 0 || i + size > end)
                    {
                        return null;
                    }
                    if (field == 1)
                    {
                        return Encoding.UTF8.GetString(data, i, size);
                    }
                    i += size;
                    break;
                }
                default:
                    return null;       // недопустимый тег
            }
        }
        return null;
    }

    /// <summary>Чтение Varint длиной до 64 бит.</summary>
    private static ulong ReadVarint(byte[] data, ref int i)
    {
        ulong value = 0;
        int shift = 0;
        while (i < data.Length)
        {
            byte b = data[i++];
            // Little-endian groups of 7 bits. For example, 0x96 0x01 gives 22 + (1 << 7) = 150.
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                break;
            }
            shift += 7;
            // At most 10 bytes are consumed. Running out of data returns whatever was accumulated
            // so far.
            if (shift > 63)
            {
                break;                 // переполнение: файл повреждён или это вовсе не protobuf
            }
        }
        return value;
    }
}
