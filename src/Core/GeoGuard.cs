namespace LiteVpn.Core;

/// <summary>
/// Пропускает токены <c>geosite:</c>/<c>geoip:</c> только тех категорий, что есть в установленных
/// файлах: иначе ядро не запустится. Списки категорий кэшируются до <see cref="Invalidate"/>.
/// </summary>
public static class GeoGuard
{
    static readonly object Gate = new();
    static HashSet<string>? _sites, _ips;

    public static void Invalidate()
    {
        lock (Gate) { _sites = null; _ips = null; }
    }

    public static bool Allows(string token) => Check(token) is null;

    public static bool Allows(string token, List<string> warnings)
    {
        var problem = Check(token);
        if (problem is null) return true;
        warnings.Add(problem);
        return false;
    }

    static string? Check(string token)
    {
        HashSet<string> set;
        string file, category;
        if (token.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
        {
            file = "geosite.dat";
            category = token["geosite:".Length..];
            lock (Gate) set = _sites ??= GeoDat.Categories(Path.Combine(Paths.AssetsDir, file));
        }
        else if (token.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
        {
            file = "geoip.dat";
            category = token["geoip:".Length..];
            lock (Gate) set = _ips ??= GeoDat.Categories(Path.Combine(Paths.AssetsDir, file));
        }
        else return null;
        // "geoip:!cn" negates a category; the name after "!" is what the file must hold.
        category = category.TrimStart('!');
        // A token with an attribute ("geosite:google@ads") names the category before "@".
        var at = category.IndexOf('@');
        if (at >= 0) category = category[..at];
        return set.Contains(category) ? null : $"Категория «{token}» не найдена в {file} — условие пропущено.";
    }
}
