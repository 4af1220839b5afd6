using System;
using System.Windows;
using Microsoft.Win32;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>
/// Тема окна: светлая, тёмная или как в Windows. Цвета — ресурсы в словарях палитры,
/// обычные XAML-значения ({DynamicResource B.Ink}).
/// Светлый и тёмный файлом: переключение — замена словаря, без перебора каждого элемента.
/// </summary>
public static class Theme
{
    public static bool IsDark { get; private set; }
    public static event Action? Changed;

    /// <summary>Применить тему: Negotiated = следовать Windows, остальное — принудительно.</summary>
    public static void Apply(AppTheme wanted)
    {
        // _wanted is set before painting because the Windows watcher reads it to decide whether to
        // react.
        _wanted = wanted;
        Paint(Resolve(wanted));
        // «как в Windows» может смениться на ходу: подписываемся один раз — и только в этом режиме.
        if (wanted == AppTheme.Negotiated) StartWatching();
    }

    private static AppTheme _wanted;
    private static bool _watching;
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string PersonalizeValue = "AppsUseLightTheme";

    /// <summary>True, если нужна тёмная палитра.</summary>
    private static bool Resolve(AppTheme wanted) => wanted switch
    {
        AppTheme.Light => false,
        AppTheme.Dark => true,
        _ => WindowsIsDark()
    };

    /// <summary>True, если в Windows для приложений выбрана тёмная тема.</summary>
    public static bool WindowsIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // AppsUseLightTheme equal to 0 means dark. A missing key, a missing value or a
            // non-integer value counts as light.
            return key?.GetValue(PersonalizeValue) is int light && light == 0;
        }
        catch
        {
            return false; // уж лучше светлая, чем не открыться
        }
    }

    /// <summary>Ставит словарь палитры на всё приложение.</summary>
    private static void Paint(bool dark)
    {
        var app = Application.Current;
        // Without an application nothing is painted, and IsDark keeps its old value.
        if (app == null) return;

        string assemblyName = typeof(Theme).Assembly.GetName().Name!;
        string palette = dark ? "Dark" : "Light";
        var source = new Uri($"pack://application:,,,/{assemblyName};component/Themes/Palette.{palette}.xaml", UriKind.Absolute);
        try
        {
            var merged = app.Resources.MergedDictionaries;
            // If the palette file fails to load, the current palette and IsDark stay, and Changed
            // is not raised.
            var next = new ResourceDictionary { Source = source };
            for (int i = 0; i < merged.Count; i++)
            {
                // Every palette file must define B.Accent and no other merged dictionary may. Only
                // the first match is replaced.
                if (merged[i].Contains("B.Accent"))   // прежний словарь палитры узнаём по ключу
                {
                    merged[i] = next;
                    IsDark = dark;
                    Changed?.Invoke();
                    return;
                }
            }
            // With no palette yet it goes first, so later merged dictionaries that define the same
            // keys take precedence over it.
            merged.Insert(0, next);
            IsDark = dark;
            Changed?.Invoke();
        }
        catch { /* нет такого словаря — уж лучше прежняя тема */ }
    }

    private static void StartWatching()
    {
        if (_watching) return;
        _watching = true;
        // The handler is never removed. After a switch to Light or Dark it stays subscribed and
        // ignores events through the _wanted check.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category != UserPreferenceCategory.General || _wanted != AppTheme.Negotiated) return;
            // событие приходит не в потоке интерфейса — перекрашиваем через диспетчер
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                bool dark = WindowsIsDark();
                // Repaints only on a real change, so other General-category notifications neither
                // swap the palette nor raise Changed.
                if (dark != IsDark) Paint(dark);
            });
        };
    }

    /// <summary>Подпись выбора в настройках.</summary>
    public static string Describe(AppTheme wanted) => wanted switch
    {
        AppTheme.Light => "всегда светлая",
        AppTheme.Dark => "всегда тёмная",
        _ => WindowsIsDark() ? "как в Windows · сейчас тёмная" : "как в Windows · сейчас светлая"
    };
}
