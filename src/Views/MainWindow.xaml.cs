using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using LiteVpn.Core;
using LiteVpn.Infrastructure;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using LiteVpn.ViewModels;
using Application = System.Windows.Application;
using Clipboard    = System.Windows.Clipboard;
using Cursors      = System.Windows.Input.Cursors;
using container    = System.Windows.Controls.Panel;
using Drawing      = System.Drawing;
using DrawingColor = System.Drawing.Color;
using Forms        = System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label        = System.Windows.Controls.Label;
using MessageBox   = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage  = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation  = System.Windows.Controls.Orientation;
using Panel        = System.Windows.Controls.Panel;
using Point        = System.Windows.Point;
using SystemColors = System.Windows.SystemColors;
using SystemFonts  = System.Windows.SystemFonts;
using TrayContext  = System.Windows.Forms.ContextMenuStrip;
using UserControl  = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility   = System.Windows.Visibility;
using Window       = System.Windows.Window;

namespace LiteVpn.Views;

public partial class MainWindow : System.Windows.Window
{
    private AppState S { get; }

    /// <summary>
    /// This flag is true only while RefreshApps sets the mode radios from settings.
    /// </summary>
    private bool _appsInitialising;
    /// <summary>
    /// This flag is set once per window, the first time a refresh finds a saved program with an
    /// empty path. It is never cleared.
    /// </summary>
    private bool _appPathsBackfilled;
    private HeroActionKind _heroPrimaryAction = HeroActionKind.None;
    private HeroActionKind _heroSecondaryAction = HeroActionKind.None;
    private HeroActionKind _heroLinkAction = HeroActionKind.None;
    private HeroActionKind _stageReasonAction = HeroActionKind.None;
    private int _retryRemainingSec;
    private int _retryMaxAttempts;
    private DateTime _connectAttemptStartedUtc;
    private CancellationTokenSource? _probeCts;
    private string? _probeAdapter;
    private bool _updateBannerVisible;
    private bool _updateCardDismissed;
    private int _shownHomeNoticeCount;
    private bool _inUpdateStageUi;
    private bool _connecting;
    private bool _connectPending;
    private bool _probeTimerWired;
    private bool _renamedAdapter;
    private bool _interferenceAsked;
    private bool _zapretPromptPending;
    private bool _interferenceCardWanted;
    private InterferenceHint _interferenceHint = InterferenceHint.None;
    private int _logMatched;
    private int _connMatched;
    private int _connTotal;
    private string _programFilter = "";
    private bool _fallbackInitialising;
    private bool _routingViewInitialising;
    private System.Windows.Threading.DispatcherTimer? _routingNoticeTimer;
    private bool _softwareRenderAtStart;
    private bool _geoUpdateBusy;
    private System.Threading.CancellationTokenSource? _speedCts;
    private UpdateInfo? _pendingUpdate;
    private UpdateInfo? _repairInfo;
    private bool _updateBusy;
    private CaptchaWindow? _captcha;
    private string? _captchaUrl;
    private bool _whitelistWired;
    private bool _whitelistReplacingLink;
    private int _rejoinAttempt;
    private const int MaxVisibleRows = 500;
    private Forms.NotifyIcon? _tray;
    private Drawing.Icon? _iconOn;
    private Drawing.Icon? _iconOff;
    private bool? _iconShowsConnected;
    private Forms.ToolStripMenuItem? _trayConnect;
    private Forms.ToolStripMenuItem? _trayDisconnect;
    private Forms.ToolStripMenuItem? _trayRoutes;
    private Forms.ToolStripMenuItem? _trayElevate;
    private Forms.ToolStripSeparator? _trayAdminSeparator;
    private RoutingProfile? _editingRouting;
    private TrafficSample? _lastSample;
    private DateTime _lastSampleAt;
    private bool _reallyExit;
    private int _reconnectAttempt;
    private CancellationTokenSource? _reconnectCts;
    private Action? _themeChangedHandler;
    private Action? _stagesChangedHandler;
    private Microsoft.Win32.PowerModeChangedEventHandler? _powerModeHandler;
    private bool _hasPendingUpdateBadge;
    private bool _noticeTimerWired;
    private Action? _noticeAction;
    private Action? _noticeAction2;

    /// <summary>
    /// Rebuilds the apps page from S.Settings on every call: the mode radios, the texts, the
    /// filtered rows, the empty and no-match states, and the warning card. It returns at once while
    /// ListApps is still null. After that point, only TxtAppsModeChip, PanelAppsAllNote and
    /// TxtAppsNoMatch are null-checked; every other control is used directly.
    /// </summary>
    private void RefreshApps()
    {
        if (ListApps is null) return;
        // Старые сохранения без пути: один раз дозаполнить путь.
        if (!_appPathsBackfilled && !App.IsTestMode
            && S.Settings.Apps.Any(a => string.IsNullOrWhiteSpace(a.Path)))
        {
            // The flag is set before the backfill starts, so a refresh that arrives while the
            // backfill is still running does not start a second one. It also stays set if the
            // backfill finds nothing, so the backfill runs at most once per window. Test mode
            // never starts it.
            _appPathsBackfilled = true;
            // This call is not awaited. The list below is built from whatever paths the rows hold
            // right now, so rows that still have empty paths are shown as they are.
            BackfillMissingAppPathsAsync();
        }
        var mode = S.Settings.AppsMode;
        // Setting IsChecked raises Checked events. The flag is raised for exactly these three
        // assignments so that code reacting to those events can tell them apart from a user click.
        // It must be lowered again before any other work happens here.
        _appsInitialising = true;
        // Exactly one of the three radios is checked when mode is one of these values.
        AppsModeAll.IsChecked    = mode == AppGateMode.All;
        AppsModeOnly.IsChecked   = mode == AppGateMode.OnlySelected;
        AppsModeExcept.IsChecked = mode == AppGateMode.AllExcept;
        _appsInitialising = false;

        // The default branch covers AppGateMode.All and any other value. It says the list has no
        // effect in that case.
        TxtAppsModeDesc.Text = mode switch
        {
            AppGateMode.OnlySelected => "Через VPN идут только программы из списка. Остальные — напрямую.",
            AppGateMode.AllExcept    => "Программы из списка идут напрямую. Все остальные — через VPN по набору маршрутов.",
            _                        => "Список не применяется: трафик всех программ идёт по набору маршрутов.",
        };
        // This label describes the global run mode (RunMode), not the per-program mode. Every mode
        // not listed, including TUN, shows the "full" label.
        if (TxtAppsModeChip is not null)
        {
            TxtAppsModeChip.Text = S.Settings.Mode switch
            {
                RunMode.SystemProxy => "ОБЫЧНЫЙ · ПРОКСИ",
                RunMode.Whitelist   => "СПИСКИ · TUN",
                RunMode.Manual      => "ТОЛЬКО ПОРТ",
                _                   => "ПОЛНЫЙ · TUN",
            };
        }
        // The hint depends on the run mode. Per-program rules reach every program only when
        // traffic goes through the virtual adapter. In proxy mode they reach only programs that
        // use the system proxy. Manual mode has no branch of its own, so it shows the default
        // "full" text.
        TxtAppsHint.Text = S.Settings.Mode switch
        {
            RunMode.SystemProxy => "В «Обычном» режиме правила по программам действуют только на те, что ходят через системный прокси, — браузеры и мессенджеры. Игры и программы со своими сетевыми настройками подчиняются им только в «Полном».",
            RunMode.Whitelist   => "В «Списках» правила по программам действуют на все программы: трафик идёт через виртуальный адаптер внутрь звонка.",
            _                   => "В «Полном» режиме правила по программам действуют на все программы: весь трафик проходит через виртуальный адаптер.",
        };

        // The query is trimmed, so a query of only spaces counts as empty and shows every row. The
        // match is a case-insensitive substring test in the current culture, on either Title or
        // File. For example, " Chrome " matches a row whose File is "chrome.exe".
        var query = (TxtAppsSearch.Text ?? "").Trim();
        bool allowAll = mode == AppGateMode.All;
        var items = new List<AppRow>();
        foreach (var row in S.Settings.Apps)
        {
            if (query.Length > 0
                && !row.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !row.File.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                continue;
            // This is what the row badge shows. In OnlySelected, enabled rows go through the VPN.
            // In AllExcept the meaning flips, and enabled rows go direct. In All, every row shows
            // "через VPN" whatever its Enabled flag. For example, an enabled row in AllExcept
            // shows "напрямую".
            var proxied = mode switch
            {
                AppGateMode.OnlySelected => row.Enabled,
                AppGateMode.AllExcept    => !row.Enabled,
                _                        => true,
            };
            items.Add(new AppRow(row, proxied, proxied ? "через VPN" : "напрямую", allowAll));
        }
        // A new list is assigned on every call, so the ItemsControl is rebuilt in full rather than
        // updated row by row.
        ListApps.ItemsSource = items;

        // total counts every saved program and ignores the search. This keeps "no programs at all"
        // apart from "nothing matches the search". For example, with 3 saved programs and a query
        // that matches none, AppsEmpty is hidden and TxtAppsNoMatch is shown.
        int total = S.Settings.Apps.Count;
        bool listEmpty = total == 0;
        AppsEmpty.Visibility = listEmpty ? Visibility.Visible : Visibility.Collapsed;
        // The "list is not applied" note appears only in All mode, and only when there is
        // something in the list to ignore.
        if (PanelAppsAllNote is not null)
            PanelAppsAllNote.Visibility = !listEmpty && allowAll ? Visibility.Visible : Visibility.Collapsed;
        if (TxtAppsNoMatch is not null)
            TxtAppsNoMatch.Visibility = !listEmpty && items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The empty-list hint follows the per-program mode. Only the OnlySelected text warns that
        // connecting will not start while the list is empty.
        TxtAppsEmptyHint.Text = mode switch
        {
            AppGateMode.OnlySelected => "Добавьте программы, которым нужен VPN: из запущенных сейчас, из установленных или выберите файл .exe. Пока список пуст, подключение не начнётся.",
            AppGateMode.AllExcept    => "Добавьте программы, которым нужен прямой путь мимо VPN: из запущенных сейчас, из установленных или выберите файл .exe.",
            _                        => "Добавьте программы заранее — список начнёт действовать, когда вы переключите режим выше.",
        };

        // Enabled rows are counted over the whole list, not the filtered rows, so typing in the
        // search box never shows or hides the warning.
        int enabled = S.Settings.Apps.Count(a => a.Enabled);
        // The warning applies only to OnlySelected, where zero enabled rows means nothing goes
        // through the VPN. In AllExcept, zero enabled rows simply sends everything through the
        // VPN. This covers both an empty list and a list whose rows are all disabled.
        bool noThroughVpn = mode == AppGateMode.OnlySelected && enabled == 0;
        CardAppsWarning.Visibility = noThroughVpn ? Visibility.Visible : Visibility.Collapsed;
        // The text is always set, even while the card is hidden. It depends on two things: whether
        // the core is running (nothing is routed now, or connecting is refused) and whether the
        // list has rows (turn one on, or add one).
        TxtAppsWarning.Text = S.Core.State == CoreState.Running
            ? (total > 0
                ? "Через VPN не идёт ни одна программа: все программы в списке выключены. Включите программу или выберите другой режим."
                : "Через VPN не идёт ни одна программа: список пуст. Добавьте программу или выберите другой режим.")
            : (total > 0
                ? "Подключиться нельзя: все программы в списке выключены. Включите программу или выберите другой режим."
                : "Подключиться нельзя: список пуст. Добавьте программу или выберите другой режим.");

        // The summary is refreshed last, after the list and the counts above have been rebuilt
        // from the same settings.
        UpdateAppsSummary();
    }
}
