/*
 * Loads program icons by exe path when first asked and caches them in a case-insensitive
 * concurrent dictionary, so paths that differ only in case share one entry. For and GetAsync
 * extract an icon on a miss, while TryGetCached only looks in the cache.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SdIcon = System.Drawing.Icon;

namespace LiteVpn.Services;

/// <summary>Значки программ по пути к exe: замороженные (годятся для любого потока) и в кэше.</summary>
public static class AppIcons
{
    /// <summary>Неудача тоже кэшируется как null, чтобы не доставать значок снова.</summary>
    static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A true return with a null icon means an earlier extraction failed; false means the path was
    /// never tried.
    /// </summary>
    public static bool TryGetCached(string? exePath, out ImageSource? icon)
    {
        icon = null;
        return !string.IsNullOrWhiteSpace(exePath) && Cache.TryGetValue(exePath, out icon);
    }

    public static ImageSource? For(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return null;
        // With threads racing, GetOrAdd can run Extract more than once for the same path, but only
        // one result is stored.
        return Cache.GetOrAdd(exePath, Extract);
    }

    public static Task<ImageSource?> GetAsync(string? exePath) => Task.Run(() => For(exePath));

    static ImageSource? Extract(string exePath)
    {
        try
        {
            if (!File.Exists(exePath)) return null;
            using var icon = SdIcon.ExtractAssociatedIcon(exePath);
            if (icon is null) return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing lets the image be used outside the thread that made it, which GetAsync
            // needs because it runs Extract on the thread pool.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
