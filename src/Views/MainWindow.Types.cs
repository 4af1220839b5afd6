/*
 * Defines view-side types for the main window: DiagRow maps a diagnostic item to a display row
 * whose optional action button is picked from the item's title, HeroActionKind lists hero-area
 * actions by explicit numeric value, and SubSettingRow is an immutable record of one settings row.
 */
using System.Windows;
using LiteVpn.Core;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Строка карточки «Диагностика»: у пункта карточки кнопка появляется
    /// только там, где есть подходящее ему действие — без ложных кнопок.
    /// </summary>
    public sealed class DiagRow
    {
        /// <summary>
        /// Exact titles are matched first, so they never reach the substring case. For example, a
        /// title containing "DPI" gets the "interference" action only when canStopInterference is
        /// true; otherwise it falls through to an empty label and key.
        /// </summary>
        public DiagRow(DiagItem item, bool canStopInterference)
        {
            Title = item.Title;
            Detail = item.Detail;
            (ActionLabel, ActionKey) = item.Title switch
            {
                "Локальный порт" => ("Сменить порт", "port"),
                "Базы маршрутизации" => ("Обновить списки", "geo"),
                "Права администратора" => ("Перезапустить от имени администратора", "elevate"),
                "Ядро Xray" or "Папка данных" or "Путь установки" => ("Открыть папку", "folder"),
                _ when canStopInterference
                       && (item.Title.Contains("обход", StringComparison.OrdinalIgnoreCase)
                           || item.Title.Contains("помех", StringComparison.OrdinalIgnoreCase)
                           || item.Title.Contains("zapret", StringComparison.OrdinalIgnoreCase)
                           || item.Title.Contains("DPI", StringComparison.OrdinalIgnoreCase))
                    => ("Остановить", "interference"),
                _ => ("", ""),
            };
        }
        public string Title { get; }
        public string Detail { get; }
        public string ActionLabel { get; }
        public string ActionKey { get; }
        /// <summary>
        /// The button collapses exactly when the switch took the empty fallback case.
        /// </summary>
        public Visibility ActionVisibility
            => ActionKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private enum HeroActionKind
    {
        None = 0,
        GoAddServer = 1,
        GoServers = 2,
        GoApps = 3,
        GoLogs = 4,
        CheckOtherServers = 5,
        RestartAdmin = 6,
        StayOrdinary = 7,
        ModeFull = 8,
        Reconnect = 9,
        RetryConnect = 10,
        CallNewLink = 11,
        ZapretStopAndConnect = 12,
        ZapretStopOnly = 13,
        ConnectAnyway = 14,
        ZapretCancelPrompt = 15,
    }
}

public sealed record SubSettingRow(string Id, string Title, string Url, bool ViaProxy);
