/*
 * Drives the window's bottom notice bar and its system-tray icon and menu. ShowNotice fills the
 * bar and starts a shared timer whose tick runs the close handler, while Toast splits a message
 * into a title and detail, picks a style from the wording and shows it. SetupTray builds the tray
 * icon and menu once, and SyncTrayMenu sets item visibility and rebuilds the routes submenu from
 * the core state, reconnect counters and routing profiles. OnClosing hides the window instead of
 * closing while _reallyExit is unset, close-to-tray is on and a tray exists; otherwise it disposes
 * the tray and its icons and shuts down outside test mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using SdIcon = System.Drawing.Icon;
using SdSystemIcons = System.Drawing.SystemIcons;
using SdFontStyle = System.Drawing.FontStyle;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The bar is hidden before the action runs, so an action that calls ShowNotice leaves its new
    /// notice visible. Stopping the timer first keeps a pending tick from hiding that new notice.
    /// </summary>
    private void BtnNoticeAction_Click(object sender, RoutedEventArgs e)
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
        _noticeAction?.Invoke();
    }

    private void BtnNoticeAction2_Click(object sender, RoutedEventArgs e)
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
        _noticeAction2?.Invoke();
    }

    /// <summary>
    /// Also the timer's tick target, so stopping here makes every Start a single auto-hide.
    /// </summary>
    private void BtnNoticeClose_Click(object sender, RoutedEventArgs e)
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Полоска уведомления внизу окна: заголовок, пояснение и до двух кнопок. style — "ok",
    /// "info" или "warn": предупреждение висит, пока его не закроют, остальное скрывается само.
    /// </summary>
    private void ShowNotice(string title, string? detail = null, string? action = null, Action? onAction = null,
        string style = "info", string? action2 = null, Action? onAction2 = null)
    {
        // The auto-hide is wired once, on the first notice.
        if (!_noticeTimerWired)
        {
            _noticeTimerWired = true;
            _noticeTimer.Tick += (_, _) => BtnNoticeClose_Click(this, new RoutedEventArgs());
        }

        // Both callbacks are replaced on every call, so a notice without actions drops the ones
        // left by the previous notice.
        _noticeAction = onAction;
        _noticeAction2 = onAction2;
        TxtNotice.Text = title;
        TxtNoticeSub.Text = detail ?? "";
        TxtNoticeSub.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        // A button shows only with its label; a label without an action just closes the bar.
        BtnNoticeAction.Content = action;
        BtnNoticeAction.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        BtnNoticeAction2.Content = action2;
        BtnNoticeAction2.Visibility = action2 is null ? Visibility.Collapsed : Visibility.Visible;
        // Any other style, such as "error", gets the accent brush and auto-hides like "info".
        // SetResourceReference keeps the stroke following the resource if it is replaced later.
        var iconKey = style switch { "ok" => "B.Ok", "warn" => "B.Warn", _ => "B.Accent" };
        IconNotice.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, iconKey);
        NoticeBar.Visibility = Visibility.Visible;

        // A new notice restarts the countdown, so it gets its full time on screen.
        _noticeTimer.Stop();
        // Stop runs before this check, so a warning that replaces an info notice does not inherit
        // its countdown.
        if (style != "warn")
            _noticeTimer.Start();
    }

    // ===== значок в трее =====

    private static SdIcon? TrayIcon(string name)
    {
        // A missing resource or any load failure gives null, so SetupTray can fall back to another
        // icon.
        try
        {
            using var stream = System.Windows.Application
                .GetResourceStream(new Uri($"pack://application:,,,/Assets/{name}", UriKind.Absolute))?.Stream;
            return stream is null ? null : new SdIcon(stream, SystemInformation.SmallIconSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Second fallback icon: null when the process path is unknown, the file is gone or extraction
    /// throws.
    /// </summary>
    private static SdIcon? ExeIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : SdIcon.ExtractAssociatedIcon(path);
        }
        catch
        {
            return null;
        }
    }

    private void SetupTray()
    {
        try
        {
            _iconOn = TrayIcon("luch-on.ico");
            _iconOff = TrayIcon("luch-off.ico");

            // The tray starts with the "off" icon, then falls back to the executable's icon, then
            // to the stock application icon, so it always has one.
            _tray = new NotifyIcon
            {
                Text = "Луч",
                Visible = true,
                Icon = _iconOff ?? ExeIcon() ?? SdSystemIcons.Application,
            };

            var showItem = new ToolStripMenuItem("Показать окно", null,
                (_, _) => RestoreFromTray());
            // Bold marks the item that left click and double click also trigger.
            showItem.Font = new System.Drawing.Font(showItem.Font, SdFontStyle.Bold);

            // Kept in fields so SyncTrayMenu can show, hide, relabel and enable them later.
            _trayConnect = new ToolStripMenuItem("Подключить", null, async (_, _) => await ConnectAsync(false));
            _trayDisconnect = new ToolStripMenuItem("Отключить", null, async (_, _) => await CancelOrDisconnectAsync());
            _trayRoutes = new ToolStripMenuItem("Маршруты");
            _trayElevate = new ToolStripMenuItem("Перезапустить от имени администратора", null, (_, _) => RelaunchAsAdmin());
            _trayAdminSeparator = new ToolStripSeparator();

            var menu = new ContextMenuStrip { ShowImageMargin = false };
            menu.Items.AddRange(
            [
                showItem,
                new ToolStripSeparator(),
                _trayConnect,
                _trayDisconnect,
                _trayRoutes,
                _trayAdminSeparator,
                _trayElevate,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Выход", null, (_, _) =>
                {
                    // The flag must be set before Shutdown, or OnClosing would cancel the close
                    // and hide to the tray again.
                    _reallyExit = true;
                    System.Windows.Application.Current.Shutdown();
                }),
            ]);
            _tray.ContextMenuStrip = menu;

            // Only the left button restores; the right button is left to the context menu.
            _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) RestoreFromTray(); };
            _tray.DoubleClick += (_, _) => RestoreFromTray();

            SyncTrayMenu();
        }
        catch (Exception ex)
        {
            // On failure the item fields may stay null, and SyncTrayMenu then returns early.
            S.Log.App(LogLevel.Warning, $"Не удалось создать значок в трее: {ex.Message}");
        }
    }

    private void SyncTrayMenu()
    {
        // Returns when SetupTray has not run or stopped before creating every item.
        if (_trayConnect is null || _trayDisconnect is null || _trayRoutes is null ||
            _trayElevate is null || _trayAdminSeparator is null)
            return;

        try
        {
            var running = S.Core.State == CoreState.Running;
            // Retries count only if the user did not stop. With _reconnectAttempt = 2 and the core
            // not running, Connect is hidden and Disconnect reads "Отменить подключение".
            var reconnecting = !_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0);
            var connectingNow = S.Core.State == CoreState.Starting || _connecting;
            var stopping = S.Core.State == CoreState.Stopping;
            var connectActive = running || connectingNow || reconnecting;

            _trayConnect.Visible = !connectActive;
            // While stopping, both items keep their visibility but are disabled.
            _trayConnect.Enabled = !stopping;
            _trayDisconnect.Text = running ? "Отключить" : "Отменить подключение";
            _trayDisconnect.Visible = connectActive;
            _trayDisconnect.Enabled = !stopping;

            _trayElevate.Visible = !Elevation.IsAdministrator;
            _trayAdminSeparator.Visible = !Elevation.IsAdministrator;

            // Copied first because Clear empties the collection. The removed items are then
            // disposed, since the submenu is rebuilt on every sync.
            var oldItems = _trayRoutes.DropDownItems.Cast<ToolStripItem>().ToArray();
            _trayRoutes.DropDownItems.Clear();
            foreach (var item in oldItems)
                item.Dispose();

            var activeId = S.ActiveRouting.Id;
            foreach (var profile in S.Routings)
            {
                // Copied to a local so each click handler captures its own profile id.
                var id = profile.Id;
                var item = new ToolStripMenuItem(profile.Name)
                {
                    Checked = id == activeId,
                    Enabled = !connectingNow && !stopping,
                };
                item.Click += async (_, _) => await ApplyRoutingAsync(id);
                _trayRoutes.DropDownItems.Add(item);
            }
            // With no routing profiles the submenu is disabled.
            _trayRoutes.Enabled = _trayRoutes.DropDownItems.Count > 0;
        }
        catch (Exception ex)
        {
            S.Log.App(LogLevel.Warning, $"Не удалось обновить меню в трее: {ex.Message}");
        }
    }

    /// <summary>
    /// Undoes both parts of hiding to the tray, restores a minimized window, then forces it to the
    /// foreground. The handle is zero if the window has no native handle yet.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
            Native.SetForegroundWindow(handle);
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Hiding requires a tray icon; without one the window could not be reopened, so it exits
        // instead.
        if (S.Settings.CloseToTray && _tray is not null)
        {
            Hide();
            ShowInTaskbar = false;
            return;
        }
        _reallyExit = true;
        System.Windows.Application.Current.Shutdown();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Runs before the branch, so a pending edit is saved both when hiding and when really
        // closing.
        CommitFocusedSetting();
        if (!_reallyExit && S.Settings.CloseToTray && _tray is not null)
        {
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
            return;
        }

        // The icon is hidden, then disposed, so it does not stay in the notification area after
        // exit.
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        _iconOn?.Dispose();
        _iconOff?.Dispose();
        _iconOn = _iconOff = null;
        base.OnClosing(e);

        // In test mode the application is left running for the test host.
        if (!App.IsTestMode)
            System.Windows.Application.Current.Shutdown();
    }

    private void Toast(string message, string? kind = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;
        // A hidden window is brought back first, otherwise the notice would not be seen.
        if (!IsVisible && !App.IsTestMode)
            RestoreFromTray();

        // "Не удалось подключиться\r\n\r\n Сервер не отвечает " splits into a title and one detail
        // part. The "Не " prefix makes it a warning.
        var parts = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return;
        var title = parts[0];
        var detail = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : (string?)null;
        // An explicit kind wins; otherwise only the title is checked for the failure words.
        var noticeKind = kind ?? (title.StartsWith("Не ", StringComparison.Ordinal)
            || title.Contains("ошибк", StringComparison.OrdinalIgnoreCase)
            || title.Contains("пуст", StringComparison.OrdinalIgnoreCase)
            || title.Contains("прервал", StringComparison.OrdinalIgnoreCase) ? "warn" : "info");

        // Toasts never carry buttons, and all but warnings hide on the timer.
        ShowNotice(title, detail, null, null, noticeKind, null, null);
    }
}
