/*
 * Code-behind of the main window. The constructor takes the shared state, raises _initialising
 * while InitializeComponent and the settings loaders fill the controls, subscribes to core, log,
 * stage, theme and power events, and finally shows the checked tab. Log lines and connection
 * events reach the window from other threads; they wait in concurrent queues that a 500 ms timer
 * drains on the UI thread. QueueStartupTasks runs log cleanup, diagnostics, the optional
 * auto-connect and a quiet update check once the dispatcher is idle. OnClosed removes every
 * subscription the constructor made, and RefreshApps rebuilds the programs page from settings, the
 * chosen mode and the search text.
 */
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
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using LiteVpn.ViewModels;
using Application = System.Windows.Application;
using Clipboard    = System.Windows.Clipboard;
using Cursors      = System.Windows.Input.Cursors;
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
    /// <summary>
    /// Shared application state, taken from App.State before InitializeComponent runs; core, log,
    /// stages and settings are all reached through it.
    /// </summary>
    private AppState S { get; }

    /// <summary>
    /// Raised while code fills controls, so their change handlers neither save nor apply.
    /// </summary>
    private bool _initialising;
    /// <summary>
    /// Set when the user stops; an attempt or a countdown still awaiting checks it when it resumes.
    /// </summary>
    private bool _userStopped;
    private IReadOnlyList<InterferenceFinding> _interference = [];
    private readonly LevelCounts _counts = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<LogRow> _logRows = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<ConnRow> _connRows = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<RuleRow> _ruleRows = new();
    /// <summary>
    /// Filled off the UI thread; FlushLogUi empties them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> _pendingLogs = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<ConnectionEvent> _pendingConns = new();
    /// <summary>
    /// Compares program names without regard to case, so two spellings that differ only in case
    /// count as one entry.
    /// </summary>
    private readonly HashSet<string> _seenPrograms = new(StringComparer.OrdinalIgnoreCase);
    private List<UpdateAsset> _repairFiles = new();
    /// <summary>
    /// Subscription id to the reason its last update failed.
    /// </summary>
    private readonly Dictionary<string, string> _subErrors = new();
    private string _logQuery = "";
    /// <summary>
    /// Debug means no level filter.
    /// </summary>
    private LogLevel _logFilter = LogLevel.Debug;
    private int _stageReasonAnchorIndex = -1;
    private int _hoveredPillar = -1;
    /// <summary>
    /// Starts outside the 0..1 range, so the first SetHeroDim always applies.
    /// </summary>
    private double _lastHeroDim = -1;
    private string? _lastQuickActionPresetId;
    // The timers exist before InitializeComponent, whose events can already reach them.
    private readonly DispatcherTimer _uptimeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Repeats the server and Windows checks every 30 s, as the stage texts promise.
    /// </summary>
    private readonly DispatcherTimer _probeTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _interferenceTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _whitelistTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    public MainWindow()
    {
        S = App.State;
        // Raised before InitializeComponent because building the XAML already fires change events
        // such as Checked, and those must not save or apply anything.
        _initialising = true;
        InitializeComponent();

        // The lists are bound to observable collections, so rows added or removed later show up
        // without ItemsSource being set again.
        ListLogs.ItemsSource = _logRows;
        ListConnections.ItemsSource = _connRows;
        ListRules.ItemsSource = _ruleRows;
        // Index 0 is Debug, "all records", which matches the default of _logFilter; the options
        // then narrow step by step down to errors only.
        CmbLogLevel.ItemsSource = new[]
        {
            new LevelOption(LogLevel.Debug, "Все записи"),
            new LevelOption(LogLevel.Info, "Без отладки"),
            new LevelOption(LogLevel.Warning, "Предупреждения и ошибки"),
            new LevelOption(LogLevel.Error, "Только ошибки"),
        };
        CmbLogLevel.SelectedIndex = 0;
        // Each choice pairs a fixed id (proxy, direct or block) with its Russian caption.
        CmbQuickAction.ItemsSource = new[]
        {
            new FallbackChoice("proxy", "Через VPN"),
            new FallbackChoice("direct", "Напрямую"),
            new FallbackChoice("block", "Блокировать"),
        };

        // Log lines and connections arrive off the UI thread and wait in the queues; this timer
        // draws them.
        var logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        logTimer.Tick += (_, _) => FlushLogUi();
        logTimer.Start();
        _statsTimer.Tick += OnStatsTick;
        _uptimeTimer.Tick += (_, _) => UpdateUptime();

        S.Core.StateChanged += OnCoreStateChanged;
        S.Core.Crashed += OnCoreCrashed;
        S.Log.Entry += OnLogEntry;
        S.Log.Connection += OnConnectionEvent;
        // The lambdas are stored in fields because a later unsubscribe needs the same delegate
        // instance; BeginInvoke runs UpdateStageUi on this window's dispatcher, whatever thread
        // raised Changed.
        _stagesChangedHandler = () => Dispatcher.BeginInvoke(new Action(UpdateStageUi));
        S.Stages.Changed += _stagesChangedHandler;
        _themeChangedHandler = UpdateThemeIcon;
        Theme.Changed += _themeChangedHandler;
        // Windows raises this off the UI thread; only a wake-up from sleep matters.
        _powerModeHandler = (_, e) =>
        {
            // Other power modes, such as suspend, are ignored; the resume handler is queued onto
            // the UI thread as a Task-returning delegate.
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                Dispatcher.BeginInvoke(new Func<Task>(OnPowerResumeAsync));
        };
        Microsoft.Win32.SystemEvents.PowerModeChanged += _powerModeHandler;

        // A resize changes the hero stage geometry, so its metrics are recomputed before the stage
        // reason is repositioned against them.
        SizeChanged += (_, _) => { UpdateHeroStageMetrics(); PositionStageReason(); };
        // Both window state and visibility changes re-evaluate stats polling and the interference
        // display, so minimising or hiding the window reaches the same checks as switching tabs.
        StateChanged += (_, _) => { UpdateStatsPolling(); UpdateInterferenceUi(); };
        IsVisibleChanged += (_, _) => { UpdateStatsPolling(); UpdateInterferenceUi(); };

        // A trace left on in the settings goes on again before the banner shows its file.
        S.Log.SetTrace(S.Settings.DebugTrace);
        // From here down, controls are filled from settings while _initialising is still raised;
        // the trace is switched on first, so it is already running when these steps log.
        LoadSettingsIntoUi();
        SetupTray();
        InitInterference();
        InitWhitelist();
        RefreshServers();
        RefreshRoutingEditor();
        RefreshApps();
        RefreshProcessFilter();
        ReloadLogView();
        // Lowered only after every loader has run, so changes made by the user from now on are
        // saved and applied.
        _initialising = false;

        // Called by hand because the Checked events raised during InitializeComponent returned
        // early, before all pages existed.
        Tab_Checked(this, new RoutedEventArgs());
        UpdateConnectionUi();
    }

    /// <summary>
    /// Запуск сразу в трей: окно не показывается, пока его не позовут из значка.
    /// </summary>
    public void StartHidden()
    {
        // Without a tray icon a hidden window could not be reached again, so it is shown instead.
        if (_tray is null)
        {
            Show();
            return;
        }
        // The window is never shown here and its taskbar button is suppressed, so the tray icon is
        // the only way back to it.
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Работа, которая ждёт первой отрисовки окна: чистка старых журналов, диагностика,
    /// автоподключение и тихая проверка обновлений.
    /// </summary>
    public void QueueStartupTasks()
    {
        // ApplicationIdle priority lets the window finish rendering and handle pending input
        // before this work starts.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
        {
            // Journals older than the configured number of days are removed before diagnostics add
            // new entries.
            S.Log.Cleanup(S.Settings.LogRetentionDays);
            RunDiagnosticsIntoUi();
            // A relaunch asked to reconnect, or the setting asks to connect on start. Either way
            // nobody is at the screen to answer a question, hence auto.
            if (App.ConnectRequested || S.Settings.ConnectOnStart)
                await ConnectAsync(auto: true);
            // A failed update check is only logged at Info level. It runs after the connect
            // attempt has been awaited, so a slow check never delays connecting.
            try { await CheckUpdatesQuietlyAsync(); }
            catch (Exception ex) { S.Log.App(LogLevel.Info, "Проверка обновлений: " + ex.Message); }
        }));
    }

    protected override void OnClosed(EventArgs e)
    {
        // Each handler the constructor attached is detached here, using the stored delegates, so
        // these sources stop calling into the closed window.
        S.Core.StateChanged -= OnCoreStateChanged;
        S.Core.Crashed -= OnCoreCrashed;
        S.Log.Entry -= OnLogEntry;
        S.Log.Connection -= OnConnectionEvent;
        S.Stages.Changed -= _stagesChangedHandler;
        Theme.Changed -= _themeChangedHandler;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= _powerModeHandler;
        base.OnClosed(e);
    }

    /// <summary>
    /// Вкладки бокового меню: видна страница отмеченной вкладки, остальные спрятаны.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Each tab is paired with its page; the tuple elements are nullable because the controls
        // may not exist yet.
        var pages = new (RadioButton? Tab, FrameworkElement? Page)[]
        {
            (TabConnect, PageConnect), (TabServers, PageServers), (TabRouting, PageRouting),
            (TabApps, PageApps), (TabLogs, PageLogs), (TabSettings, PageSettings),
        };
        // Checked also comes while InitializeComponent is still building the window; the
        // constructor calls this again once every page exists.
        if (pages.Any(p => p.Tab is null || p.Page is null)) return;
        // A page is visible only while its own tab is checked; every other page is collapsed.
        foreach (var (tab, page) in pages)
            page!.Visibility = tab!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // The journal drops what arrives while its page is hidden, so it is read again on entry.
        if (TabLogs.IsChecked == true) ReloadLogView();
        // Stats polling and the interference display depend on which page is visible, so both are
        // re-evaluated after every switch.
        UpdateStatsPolling();
        UpdateInterferenceUi();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left mouse button to be held down, which this handler guarantees,
        // since it only runs on MouseLeftButtonDown.
        DragMove();
    }

    /// <summary>
    /// Число и слово в нужной форме: «1 программа», «3 программы», «5 программ».
    /// </summary>
    private static string Plural(int n, string one, string few, string many)
    {
        // Russian plural rules: for 21, mod10 is 1 and mod100 is 21, which gives "one"; for 11,
        // mod100 is 11, which gives "many"; for 22 it is "few"; for 12 the check on mod100 12..14
        // gives "many".
        var mod100 = n % 100;
        var mod10 = n % 10;
        if (mod10 == 1 && mod100 != 11) return n + " " + one;
        if (mod10 is >= 2 and <= 4 && mod100 is not (>= 12 and <= 14)) return n + " " + few;
        // Also reached for negative n, because C# % keeps the sign and so mod10 is never 1..4.
        return n + " " + many;
    }

    private bool _appsInitialising;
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
    private InterferenceHint? _interferenceHint = InterferenceHint.None;
    private bool _fallbackInitialising;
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

    private void RefreshApps()
    {
        // Returns while the XAML has not created the list yet; this method can run before the
        // window is complete.
        if (ListApps is null) return;
        // Старые сохранения без пути: один раз дозаполнить путь.
        if (!_appPathsBackfilled && !App.IsTestMode
            && S.Settings.Apps.Any(a => string.IsNullOrWhiteSpace(a.Path)))
        {
            _appPathsBackfilled = true;
            // Not awaited: the refresh goes on with the paths as they are now.
            BackfillMissingAppPathsAsync();
        }
        var mode = S.Settings.AppsMode;
        // _appsInitialising brackets setting the three mode radio buttons from settings; exactly
        // one of them matches the current mode.
        _appsInitialising = true;
        AppsModeAll.IsChecked    = mode == AppGateMode.All;
        AppsModeOnly.IsChecked   = mode == AppGateMode.OnlySelected;
        AppsModeExcept.IsChecked = mode == AppGateMode.AllExcept;
        _appsInitialising = false;

        // AppGateMode.All and any other value fall to the last text, which says the list is not
        // applied.
        TxtAppsModeDesc.Text = mode switch
        {
            AppGateMode.OnlySelected => "Через VPN идут только программы из списка. Остальные — напрямую.",
            AppGateMode.AllExcept    => "Программы из списка идут напрямую. Все остальные — через VPN по набору маршрутов.",
            _                        => "Список не применяется: трафик всех программ идёт по набору маршрутов.",
        };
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
        // Manual and any unlisted run mode get the full-mode hint.
        TxtAppsHint.Text = S.Settings.Mode switch
        {
            RunMode.SystemProxy => "В «Обычном» режиме правила по программам действуют только на те, что ходят через системный прокси, — браузеры и мессенджеры. Игры и программы со своими сетевыми настройками подчиняются им только в «Полном».",
            RunMode.Whitelist   => "В «Списках» правила по программам действуют на все программы: трафик идёт через виртуальный адаптер внутрь звонка.",
            _                   => "В «Полном» режиме правила по программам действуют на все программы: весь трафик проходит через виртуальный адаптер.",
        };

        // An empty or whitespace query keeps every row; otherwise a row stays if its Title or File
        // contains the query, ignoring case under the current culture.
        var query = (TxtAppsSearch.Text ?? "").Trim();
        bool allowAll = mode == AppGateMode.All;
        var items = new List<AppRow>();
        foreach (var row in S.Settings.Apps)
        {
            if (query.Length > 0
                && !row.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !row.File.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                continue;
            // Whether a row's traffic goes through VPN: in OnlySelected an enabled row is proxied,
            // in AllExcept an enabled row goes direct, and in All every row is proxied. For
            // example, in AllExcept a disabled row is shown as "через VPN".
            var proxied = mode switch
            {
                AppGateMode.OnlySelected => row.Enabled,
                AppGateMode.AllExcept    => !row.Enabled,
                _                        => true,
            };
            items.Add(new AppRow(row, proxied, proxied ? "через VPN" : "напрямую", allowAll));
        }
        ListApps.ItemsSource = items;

        // total counts the whole saved list, not the filtered rows. This lets an empty list
        // (AppsEmpty) be told apart from a search with no matches (TxtAppsNoMatch).
        int total = S.Settings.Apps.Count;
        bool listEmpty = total == 0;
        AppsEmpty.Visibility = listEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (PanelAppsAllNote is not null)
            PanelAppsAllNote.Visibility = !listEmpty && allowAll ? Visibility.Visible : Visibility.Collapsed;
        if (TxtAppsNoMatch is not null)
            TxtAppsNoMatch.Visibility = !listEmpty && items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        TxtAppsEmptyHint.Text = mode switch
        {
            AppGateMode.OnlySelected => "Добавьте программы, которым нужен VPN: из запущенных сейчас, из установленных или выберите файл .exe. Пока список пуст, подключение не начнётся.",
            AppGateMode.AllExcept    => "Добавьте программы, которым нужен прямой путь мимо VPN: из запущенных сейчас, из установленных или выберите файл .exe.",
            _                        => "Добавьте программы заранее — список начнёт действовать, когда вы переключите режим выше.",
        };

        // The warning shows only in OnlySelected with no enabled program. Its text depends on
        // whether the core is running and whether the list is empty; for three disabled programs
        // and a stopped core it reads "Подключиться нельзя: все программы… выключены".
        int enabled = S.Settings.Apps.Count(a => a.Enabled);
        bool noThroughVpn = mode == AppGateMode.OnlySelected && enabled == 0;
        CardAppsWarning.Visibility = noThroughVpn ? Visibility.Visible : Visibility.Collapsed;
        TxtAppsWarning.Text = S.Core.State == CoreState.Running
            ? (total > 0
                ? "Через VPN не идёт ни одна программа: все программы в списке выключены. Включите программу или выберите другой режим."
                : "Через VPN не идёт ни одна программа: список пуст. Добавьте программу или выберите другой режим.")
            : (total > 0
                ? "Подключиться нельзя: все программы в списке выключены. Включите программу или выберите другой режим."
                : "Подключиться нельзя: список пуст. Добавьте программу или выберите другой режим.");

        // Called last, after the list and warning reflect the current settings.
        UpdateAppsSummary();
    }
}
