/*
 * Runs the main window's connect and disconnect flow and shows its progress in S.Stages and the
 * hero buttons. ConnectOnceAsync checks the preconditions and, in joiner modes, joins the call
 * first. It then starts the core and finishes with a per-mode channel step (system proxy, waiting
 * for the adapter, or nothing for Manual). After a successful start, background checks probe the
 * tunnel and then Windows connectivity, and a repeating probe timer takes over. Every async step
 * compares S.Core.StartedAt with the session it began for and drops stale results. OnCoreCrashed,
 * DisconnectAsync and the connect path share _userStopped, _reconnectAttempt and _reconnectCts to
 * decide whether to retry.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using LiteVpn.Models;
using LiteVpn.Services;
using LiteVpn.Core;
using LiteVpn.Net;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LiteVpn.Views;

public partial class MainWindow
{
    /// <summary>
    /// One connection attempt. The guards run in order (profile or link, app list, elevation,
    /// interference), and each one ends the attempt with a notice or prompt instead of throwing;
    /// auto is passed only to the interference check.
    /// </summary>
    private async Task ConnectOnceAsync(bool auto)
    {
        // The rest of the attempt reads mode and options from this Clone result, not from
        // S.Settings.
        var settings = S.Settings.Clone();
        var mode = settings.Mode;
        var whitelist = mode.UsesJoiner();

        // In joiner modes no stored profile is used: one is built later from the link and the
        // joiner's local port.
        ProfileItem? profile = whitelist ? null : S.ActiveProfile;
        if (!whitelist && profile == null)
        {
            ShowNotice("Сначала добавьте сервер.", "Вставьте ссылку на подписку или сервер.", "Открыть «Серверы»",
                () => TabServers.IsChecked = true);
            TabServers.IsChecked = true;
            return;
        }
        if (whitelist && S.WhitelistLink == null)
        {
            ShowNotice("Нужна ссылка на звонок.", "Вставьте ссылку WB Stream, VK или Dion — она действует около двух часов.", null, null);
            TxtWhitelistLink?.Focus();
            return;
        }
        if (S.Settings.AppsMode == AppGateMode.OnlySelected && !S.Settings.Apps.Any(a => a.Enabled))
        {
            ShowNotice("Подключиться нельзя: в режиме «Только выбранные» список пуст.",
                "Добавьте программы или выберите другой режим.", "Открыть «Приложения»", () => TabApps.IsChecked = true);
            return;
        }
        // TUN modes need elevation. On confirmation the app relaunches with reconnect so the
        // elevated instance connects; either way this attempt ends here.
        if (mode.UsesTun() && !Elevation.IsAdministrator)
        {
            if (!IsVisible && !App.IsTestMode) RestoreFromTray();
            if (!PromptWindow.ShowConfirm(this, $"Для режима «{ModeDisplayTitle(mode)}» нужны права администратора",
                "Перезапустить «Луч» от имени администратора?\n\nWindows покажет запрос на повышение прав. " +
                "Если отказаться, можно переключиться на режим «Обычный» — он работает без прав администратора.",
                "Перезапустить", false, "Отмена"))
                return;
            await RelaunchElevatedAsync(reconnect: true);
            return;
        }
        if (!await CheckInterferenceBeforeConnectAsync(auto))
            return;

        // DisconnectAsync sets _userStopped to true, so every await point below rechecks it and
        // stops quietly rather than reporting a failure the user caused.
        _userStopped = false;
        _zapretPromptPending = false;
        // While the joiner is still joining, the window reads this attempt's mode, not the last session's.
        S.Core.RunningMode = mode;
        var stages = S.Stages;
        stages.Reset();
        SetBusy(true);
        try
        {
            int joinerPort = 0;
            if (whitelist)
            {
                stages.Later(ConnectStage.Core, "Ядро запустится после входа в звонок.");
                stages.Begin(ConnectStage.Channel, "вход в звонок…");
                UpdateConnectionUi();
                // If the user stopped during the join, the method returns without marking the
                // Channel stage failed. NotInstalled gets its own wording and no log button text.
                if (!await S.Joiner.StartAsync(S.WhitelistLink!, settings))
                {
                    if (_userStopped) return;
                    stages.Fail(ConnectStage.Channel,
                        S.Joiner.LastFailure == JoinerFailure.NotInstalled ? "режим «Списки» недоступен в этой сборке" : "не удалось войти в звонок");
                    stages.SkipAfter(ConnectStage.Channel);
                    ShowNotice(
                        S.Joiner.LastFailure == JoinerFailure.NotInstalled
                            ? "Режим «Списки» недоступен в этой сборке."
                            : "Не удалось войти в звонок.",
                        S.Joiner.LastFailure == JoinerFailure.NotInstalled ? null : "Откройте «Журнал» — там причина.", S.Joiner.LastFailure == JoinerFailure.NotInstalled ? null : "Журнал",
                        () => TabLogs.IsChecked = true);
                    return;
                }
                // The join succeeded but the user stopped meanwhile, so the joiner is already
                // running and must be stopped here.
                if (_userStopped)
                {
                    await S.Joiner.StopAsync();
                    return;
                }
                stages.Ok(ConnectStage.Channel, "вход в звонок состоялся");
                joinerPort = S.Joiner.SocksPort;
                // The profile passed to the core is built from the link and the joiner's SOCKS
                // port; joinerPort is also handed to S.Core.StartAsync.
                profile = JoinerLink.AsProfile(S.WhitelistLink!, joinerPort);
                S.WhitelistStartedAt = DateTime.Now;
                // WhitelistStartedAt is set on every successful join, but WhitelistLinkSince only
                // when still null, so it keeps the first use of the current link.
                if (S.WhitelistLinkSince == null) S.WhitelistLinkSince = DateTime.Now;
            }

            stages.Begin(ConnectStage.Core, "запуск ядра…");
            UpdateConnectionUi();
            // profile is non-null here: either the active profile passed the guard above or it was
            // just built from the joiner.
            if (!await S.Core.StartAsync(profile!, S.ActiveRouting, settings, S.Profiles.ToList(), joinerPort))
            {
                if (_userStopped) return;
                stages.Fail(ConnectStage.Core, "ядро не запустилось — причина в журнале");
                stages.SkipAfter(ConnectStage.Core);
                // When the core fails, the joiner is stopped too so it does not keep running
                // without a core.
                if (whitelist) await S.Joiner.StopAsync();
                ShowNotice("Не удалось запустить ядро.", "Откройте вкладку «Журнал» — там написана причина.",
                    "Открыть журнал", () => TabLogs.IsChecked = true);
                return;
            }
            if (_userStopped)
            {
                await S.Core.StopAsync();
                if (whitelist) await S.Joiner.StopAsync();
                return;
            }

            stages.Ok(ConnectStage.Core, "ядро запущено, конфигурация принята");
            // StartedAt identifies this session; the adapter wait and the post-connect checks
            // compare against it to ignore results for a restarted or stopped core.
            var session = S.Core.StartedAt;
            if (mode == RunMode.SystemProxy)
            {
                stages.Begin(ConnectStage.Channel, "включаю системный прокси…");
                UpdateConnectionUi();
                try
                {
                    // A proxy failure does not stop the core: Channel is marked failed, the
                    // session continues and the checks below still run.
                    SystemProxy.Enable(S.Core.LocalPort);
                    S.Log.App(LogLevel.Info, $"Системный прокси включён: 127.0.0.1:{S.Core.LocalPort}");
                    stages.Ok(ConnectStage.Channel, $"системный прокси 127.0.0.1:{S.Core.LocalPort}");
                }
                catch (Exception pex)
                {
                    S.Log.App(LogLevel.Error, "Не удалось включить системный прокси: " + pex.Message);
                    stages.Fail(ConnectStage.Channel, "системный прокси включить не удалось");
                    ShowNotice("Ядро запущено, но системный прокси включить не удалось.", pex.Message);
                }
            }
            else if (mode == RunMode.Tun)
            {
                stages.Begin(ConnectStage.Channel, "виртуальный адаптер…");
                UpdateConnectionUi();
                var name = S.Core.TunName;
                // Waits up to 5 seconds; the next line drops the result if the core stopped,
                // restarted (new StartedAt) or the user disconnected during the wait.
                var appeared = await WaitForAdapterAsync(name, TimeSpan.FromSeconds(5));
                if (S.Core.State != CoreState.Running || S.Core.StartedAt != session || _userStopped) return;
                if (appeared)
                    stages.Ok(ConnectStage.Channel, $"виртуальный адаптер «{name}»");
                else
                    stages.Fail(ConnectStage.Channel, $"адаптер «{name}» не появился за 5 секунд");
            }
            else if (mode == RunMode.Manual)
            {
                // Manual needs no setup, so Channel is OK at once. In joiner modes Channel was
                // already set by the join step above.
                stages.Ok(ConnectStage.Channel, $"локальный порт 127.0.0.1:{S.Core.LocalPort}");
            }

            // A successful start clears both counters, so a later TunNameTaken crash gets a fresh
            // rename try and the crash retry ladder starts again from its first delay.
            _renamedAdapter = false;
            _reconnectAttempt = 0;
            _uptimeTimer.Start();
            UpdateStatsPolling();

            // Not awaited, so the busy state ends now; RunPostConnectChecksAsync catches its own
            // exceptions.
            _ = RunPostConnectChecksAsync(session);
        }
        finally
        {
            // Runs on every return inside try, including the early user-stopped returns, so the
            // buttons are always re-enabled.
            SetBusy(false);
            UpdateConnectionUi();
        }
    }

    /// <summary>Дожидается появления виртуального адаптера после запуска ядра.</summary>
    private static async Task<bool> WaitForAdapterAsync(string name, TimeSpan timeout)
    {
        // An empty name returns false at once, so the Channel stage is marked failed right away.
        if (string.IsNullOrEmpty(name)) return false;
        var until = DateTime.UtcNow + timeout;
        // Polls every 250 ms. With 5 seconds that is about 20 checks, plus one after the deadline
        // so an adapter that appears during the last delay still counts.
        while (DateTime.UtcNow < until)
        {
            if (TunAdapter.Exists(name)) return true;
            await Task.Delay(250);
        }
        return TunAdapter.Exists(name);
    }

    /// <summary>
    /// Проверки после подключения: ответ через туннель, затем связь Windows. Дальше их повторяет
    /// фоновый таймер.
    /// </summary>
    private async Task RunPostConnectChecksAsync(DateTime? session)
    {
        try
        {
            // The Tick handler is attached only once; without the flag each connection would add
            // another handler and probe several times per tick.
            if (!_probeTimerWired)
            {
                _probeTimerWired = true;
                _probeTimer.Tick += async (_, _) =>
                {
                    // Each tick captures StartedAt itself, so the Windows check is skipped if the
                    // session changed while the server probe was awaited.
                    if (S.Core.State != CoreState.Running) { _probeTimer.Stop(); return; }
                    var tick = S.Core.StartedAt;
                    await CheckServerStageAsync(tick);
                    if (S.Core.State != CoreState.Running || S.Core.StartedAt != tick) return;
                    CheckWindowsStage(tick, true);
                };
            }

            // Order: server probe, a 2-second pause, an unconfirmed Windows check, and if that
            // returns false an 8-second pause and a confirmed check. Each pause is followed by a
            // session recheck.
            await CheckServerStageAsync(session);
            if (S.Core.State != CoreState.Running || S.Core.StartedAt != session) return;
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (S.Core.State != CoreState.Running || S.Core.StartedAt != session) return;

            if (!CheckWindowsStage(session, confirm: false))
            {
                // Первая проверка ответа не дала: Windows могла ещё не обновить состояние сети —
                // повторяем через несколько секунд, уже с подтверждением.
                await Task.Delay(TimeSpan.FromSeconds(8));
                if (S.Core.State != CoreState.Running || S.Core.StartedAt != session) return;
                // CheckWindowsStage also returns false when Windows gives no verdict (null), so
                // that case gets the 8-second retry as well.
                CheckWindowsStage(session, confirm: true);
            }

            // The timer starts only if the session is still current, so a stopped or restarted
            // core does not get a probe loop.
            if (S.Core.State == CoreState.Running && S.Core.StartedAt == session)
                _probeTimer.Start();
        }
        catch (Exception ex) { S.Log.App(LogLevel.Warning, "Проверка после подключения не удалась: " + ex.Message); }
    }

    /// <summary>
    /// Проверка ответа через туннель. `session` — сессия, для которой она запущена: запоздалый
    /// ответ прошлой сессии ступень не трогает.
    /// </summary>
    private async Task CheckServerStageAsync(DateTime? session)
    {
        var stages = S.Stages;
        // The previous status decides logging: messages appear only on a transition. For example,
        // Failed then Ok shows the "answers again" notice, while Ok then Ok logs nothing.
        var before = stages[ConnectStage.Server].Status;
        // Begin only from Pending, so repeated timer ticks do not switch an Ok or Failed stage
        // back to in-progress while probing.
        if (before is StageStatus.Pending)
            stages.Begin(ConnectStage.Server, "проверка ответа через туннель…");
        var probe = await TunnelProbe.CheckAsync(S.Core.ProbePort);
        // A probe result that arrives after the session changed is discarded without touching the
        // stage.
        if (S.Core.State != CoreState.Running || S.Core.StartedAt != session) return;
        if (probe.Ok)
        {
            if (before != StageStatus.Ok)
            {
                S.Log.App(LogLevel.Info, $"Сервер отвечает через туннель: {probe.Ms} мс.");
                if (before == StageStatus.Failed)
                    ShowNotice(S.Core.RunningMode.UsesJoiner() ? "Ответ через звонок снова приходит." : "Сервер снова отвечает.",
                        "Проверка через туннель прошла. Подключение не прерывалось.", null, null, "ok");
            }
            // Ok is called on every success, even without a transition, to refresh the detail text
            // and latency.
            stages.Ok(ConnectStage.Server, probe.Detail, probe.Ms);
        }
        else
        {
            // The warning is logged only when entering the failed state; Fail still runs each time
            // to update the detail.
            if (before != StageStatus.Failed)
                S.Log.App(LogLevel.Warning, "Сервер не отвечает через туннель: " + probe.Detail + ".");
            stages.Fail(ConnectStage.Server, probe.Detail, probe.Ms);
        }
        UpdateConnectionUi();
    }

    /// <summary>
    /// Проверка связи Windows. Без confirm ответ «интернета нет» ещё не считается сбоем: ступень
    /// остаётся в ожидании, а метод возвращает false. confirm — повторная проверка.
    /// </summary>
    private bool CheckWindowsStage(DateTime? session, bool confirm)
    {
        // Проверка всё ещё про текущее подключение, а не про прошлое.
        if (S.Core.State != CoreState.Running || S.Core.StartedAt != session) return true;

        // The stale case above returns true so the caller does not schedule a confirming retry for
        // an old session.
        var stages = S.Stages;
        var before = stages[ConnectStage.Windows].Status;
        // verdict.Internet is a nullable bool: true, false and null each have their own branch
        // below.
        var verdict = WindowsConnectivity.Check();
        if (verdict.Internet == true)
        {
            if (before == StageStatus.Failed) S.Log.App(LogLevel.Info, "Windows снова видит интернет.");
            stages.Ok(ConnectStage.Windows, verdict.Detail);
        }
        else if (verdict.Internet == false)
        {
            // Without confirm, "no internet" only shows a waiting state and returns false so the
            // caller retries later; nothing is logged.
            if (!confirm) { stages.Think(ConnectStage.Windows, "Windows пока не подтверждает интернет…"); UpdateConnectionUi(); return false; }
            // With confirm, the mode-specific warning is logged once per transition into Failed.
            if (before != StageStatus.Failed)
                S.Log.App(LogLevel.Warning, WindowsWarning(S.Core.RunningMode));
            stages.Fail(ConnectStage.Windows, verdict.Detail);
        }
        else
        {
            // No verdict: the stage shows Unknown and the method returns false, the same as an
            // unconfirmed "no".
            stages.Unknown(ConnectStage.Windows, verdict.Detail);
            UpdateConnectionUi();
            return false;
        }
        UpdateConnectionUi();
        return true;
    }

    // Текст предупреждения свой для каждого режима.
    private static string WindowsWarning(RunMode mode) => mode switch
    {
        RunMode.Tun => "Windows считает, что интернета нет, хотя туннель работает. Программы, которые спрашивают систему (Яндекс.Диск, OneDrive), могут остановиться. Проверка связи Windows идёт напрямую, мимо туннеля — если это не помогло, пришлите журнал.",
        RunMode.Whitelist => "Windows считает, что интернета нет. В режиме «Списки» её проверка связи идёт через звонок — если он работает, а Windows всё равно не видит сеть, пришлите журнал.",
        _ => "Windows считает, что интернета нет. В этом режиме туннель сеть не поднимает — проверьте само подключение к сети.",
    };

    /// <summary>Нижняя полоска о состоянии ядра — её держит единый UpdateConnectionUi().</summary>
    private void RefreshStatusLine() => UpdateConnectionUi();

    /// <summary>
    /// Статистика опрашивается, только когда она видна: страница подключения на переднем плане,
    /// окно не свёрнуто, ядро работает и статистика включена.
    /// </summary>
    private void UpdateStatsPolling()
    {
        // Visibility events can call this while InitializeComponent is still running; a null
        // PageConnect means the page does not exist yet.
        if (PageConnect == null) return; // ещё строится InitializeComponent: здесь события Visibility запускаются раньше конструктора
        // Polling needs a visible, non-minimized window with the connect page shown, a running
        // core with an API port above zero, and stats enabled.
        var want = IsVisible && WindowState != System.Windows.WindowState.Minimized
                   && PageConnect.Visibility == Visibility.Visible
                   && S.Core.State == CoreState.Running && S.Core.ApiPort > 0
                   && S.Settings.EnableStats;
        // When the desired state already matches, the method returns, so a running timer is not
        // restarted and _lastSample is not cleared.
        if (want == _statsTimer.IsEnabled) return;
        if (want)
        {
            // _lastSample is cleared before starting, so polling begins without a sample from an
            // earlier run.
            _lastSample = null;
            _statsTimer.Start();
        }
        else
        {
            _statsTimer.Stop();
        }
    }

    /// <summary>
    /// restoreInterference is false only when RelaunchElevatedAsync stops a connection that the
    /// relaunched instance will restore.
    /// </summary>
    private async Task DisconnectAsync(bool restoreInterference = true)
    {
        // Set first, so an in-flight connect attempt and a crash countdown both see it at their
        // next check.
        _userStopped = true;
        _reconnectAttempt = 0;
        _retryRemainingSec = 0;
        _reconnectCts?.Cancel();   // обратный отсчёт следующей попытки прерван
        SetBusy(true);
        try
        {
            _statsTimer.Stop();
            _uptimeTimer.Stop();
            _probeTimer.Stop();
            S.Stages.Reset();
            // The system proxy is turned off only if it is active, and before the core stops.
            if (SystemProxy.IsActive)
                SystemProxy.Disable();
            await S.Core.StopAsync();
            // The joiner is stopped whatever the mode.
            await S.Joiner.StopAsync();
            if (restoreInterference)
                await RestoreInterferenceAsync();
            S.WhitelistStartedAt = null;
            _whitelistReplacingLink = false;
            HideCaptcha();
        }
        finally
        {
            SetBusy(false);
            UpdateConnectionUi();
        }
    }

    /// <summary>
    /// Returns with an info notice if already elevated. Otherwise it asks for confirmation and
    /// relaunches, requesting a reconnect if a connection was running or the mode needs TUN.
    /// </summary>
    private async void RelaunchAsAdmin()
    {
        if (Elevation.IsAdministrator)
        {
            ShowNotice("«Луч» уже запущен от имени администратора.", null, null, null, "info");
            return;
        }
        if (!IsVisible && !App.IsTestMode) RestoreFromTray();
        var wasRunning = S.Core.State == CoreState.Running;
        if (!PromptWindow.ShowConfirm(this, "Перезапустить от имени администратора?",
            "Права администратора нужны режимам «Полный» и «Списки»: они создают виртуальный сетевой " +
            "адаптер, через который идёт трафик всех программ, включая игры.\n\n" +
            (wasRunning ? "Текущее подключение будет ненадолго разорвано и восстановлено после перезапуска.\n\n" : "") +
            "Windows покажет запрос на повышение прав.",
            "Перезапустить", false, "Отмена"))
            return;
        await RelaunchElevatedAsync(reconnect: wasRunning || S.Settings.Mode.UsesTun());
    }

    /// <summary>Перезапускает «Луч» с правами администратора (через стандартный запрос UAC).</summary>
    private async Task RelaunchElevatedAsync(bool reconnect)
    {
        // An attempt in progress (_connecting) counts as running, so it is stopped before the
        // relaunch too.
        var wasRunning = S.Core.State is CoreState.Running or CoreState.Starting || _connecting;
        if (wasRunning)
        {
            // Новая копия не сможет забрать адаптер, пока работает эта — останавливаем подключение.
            await DisconnectAsync(restoreInterference: !reconnect);
        }
        // The argument tells the new instance whether to connect. On success _reallyExit is set
        // before Shutdown is requested.
        if (Elevation.RelaunchElevated(reconnect ? "--relaunch-connect" : "--relaunch"))
        {
            _reallyExit = true;
            System.Windows.Application.Current.Shutdown();
        }
        else
        {
            // With reconnect, DisconnectAsync skipped restoring interference for the new instance;
            // since no relaunch happened, it is restored here.
            if (wasRunning && reconnect) await RestoreInterferenceAsync();
            ShowNotice("Не удалось получить права администратора.",
                "Запрос Windows был отклонён. Без прав администратора работает режим «Обычный».",
                "Перейти в «Обычный»", () => ModeProxy.IsChecked = true);
        }
    }

    /// <summary>
    /// Core events may arrive off the UI thread; BeginInvoke moves the UI updates onto the
    /// dispatcher.
    /// </summary>
    private void OnCoreStateChanged(CoreState state)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateConnectionUi();
            UpdateStatsPolling();
            UpdateLogHeader();
        }));
    }

    /// <summary>
    /// Ядро завершилось само.
    /// </summary>
    private void OnCoreCrashed(int exitCode)
    {
        // BeginInvoke does not await the returned task; the handler runs up to its first await and
        // continues asynchronously.
        Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            _uptimeTimer.Stop();
            _probeTimer.Stop();
            // The Core stage is marked failed and every later stage skipped, so the stage list
            // shows where the session ended.
            S.Stages.Fail(ConnectStage.Core, $"ядро завершилось само (код {exitCode})");
            S.Stages.SkipAfter(ConnectStage.Core);
            UpdateStatsPolling();
            if (SystemProxy.IsActive)
                SystemProxy.Disable();
            UpdateConnectionUi();

            // Joiner modes do not use the retry ladder. They rejoin when possible; otherwise they
            // stop the joiner and ask for a new link, silently if the user stopped.
            if (S.Settings.Mode.UsesJoiner())
            {
                // В «Списках» ядро работает в паре со звонком: вместо переподключения ядра —
                // повторный вход в звонок, если он ещё возможен.
                _reconnectAttempt = 0;
                ResetRejoinLadderIfSessionWorked();
                if (!_userStopped && CanRejoin())
                {
                    await RejoinAsync();
                    return;
                }
                await S.Joiner.StopAsync();
                S.WhitelistStartedAt = null;
                HideCaptcha();
                UpdateConnectionUi();
                if (!_userStopped)
                    ShowNotice("Подключение через звонок прервалось.", "Вставьте новую ссылку на звонок.",
                        "Вставить ссылку", BeginReplaceWhitelistLink);
                return;
            }

            // Имя виртуального адаптера занято — один раз пробуем новое имя вместо обычных попыток.
            if (!_userStopped && S.Core.LastFailure == CoreFailure.TunNameTaken)
            {
                // A second TunNameTaken after a rename means the new name did not help either, so
                // the method gives up with a notice instead of renaming again.
                if (_renamedAdapter)
                {
                    // И новое имя не помогло.
                    _reconnectAttempt = 0;
                    S.Log.App(LogLevel.Error, "Windows не даёт создать виртуальный сетевой адаптер даже под новым именем.");
                    ShowNotice("Не удалось создать виртуальный сетевой адаптер.",
                        "Обычно помогает перезагрузка компьютера. До неё работает режим «Обычный».",
                        "Перейти в «Обычный»", () => ModeProxy.IsChecked = true);
                    return;
                }
                _renamedAdapter = true;
                // The next name is derived from the core's current adapter name, or from settings
                // when that is empty, and saved so later sessions use it too.
                var next = TunAdapter.Next(S.Core.TunName.Length > 0 ? S.Core.TunName : S.Settings.TunName);
                S.Settings.TunName = next;
                S.SaveSettings();
                if (TxtTunName != null) TxtTunName.Text = next;
                S.Log.App(LogLevel.Warning, $"Имя виртуального адаптера занято другим устройством. Пробую имя «{next}».");
                _reconnectAttempt = 0;
                await ConnectAsync(auto: true);
                return;
            }

            // Автоматически переподключаемся, только если пользователь не отключился сам и лимит не исчерпан.
            if (_userStopped || _reconnectAttempt >= ReconnectDelaysSeconds.Length)
            {
                // The notice appears only when the limit is reached; a user stop ends silently.
                // Both paths clear the counters.
                if (_reconnectAttempt >= ReconnectDelaysSeconds.Length)
                {
                    S.Log.App(LogLevel.Error, $"Автоматическое переподключение прекращено после {_reconnectAttempt} попыток.");
                    ShowNotice("Не удалось восстановить подключение автоматически.",
                        "Проверьте сервер и подключитесь вручную. Причина — во вкладке «Журнал».", "Журнал",
                        () => TabLogs.IsChecked = true);
                }
                _reconnectAttempt = 0;
                _retryRemainingSec = 0;
                UpdateConnectionUi();
                return;
            }

            // The attempt count indexes the delay table. For example, the first crash uses index 0
            // and sets the count to 1; after as many crashes as the table has entries the limit
            // check above stops retries. A successful connect resets the count to 0.
            var delay = ReconnectDelaysSeconds[_reconnectAttempt];
            _reconnectAttempt++;
            _retryMaxAttempts = ReconnectDelaysSeconds.Length;
            S.Log.App(LogLevel.Warning, $"Ядро упало (код {exitCode}). Переподключение через {delay} с " +
                                        $"(попытка {_reconnectAttempt} из {ReconnectDelaysSeconds.Length}).");

            // Обратный отсчёт по секундам: интерфейс показывает, сколько осталось до попытки,
            // а отмена прерывает ожидание.
            _reconnectCts?.Cancel();
            // A fresh token source for this countdown; the previous one was cancelled just above
            // so an older countdown cannot also reconnect.
            _reconnectCts = new CancellationTokenSource();
            var token = _reconnectCts.Token;
            // Counts down one second at a time so the UI can show the remaining time; a delay of 3
            // shows 3, 2, 1, then 0 before the attempt.
            for (var remaining = delay; remaining > 0; remaining--)
            {
                _retryRemainingSec = remaining;
                UpdateConnectionUi();
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
                catch (TaskCanceledException) { _retryRemainingSec = 0; UpdateConnectionUi(); return; }
                if (token.IsCancellationRequested || _userStopped) { _retryRemainingSec = 0; UpdateConnectionUi(); return; }
            }
            _retryRemainingSec = 0;
            if (token.IsCancellationRequested || _userStopped) return;
            // Если за время паузы ядро поднялось — не пересоздаём сессию.
            if (S.Core.State == CoreState.Running) { _reconnectAttempt = 0; return; }
            // Reached only after a full countdown with no cancel, no user stop and the core not
            // running.
            await ConnectAsync(auto: true);
        }));
    }

    /// <summary>Блокирует кнопки, чтобы повторные нажатия не накладывались во время смены режима.</summary>
    private void SetBusy(bool busy)
    {
        // Only the row and mode controls are disabled, each only if it is not null.
        foreach (var c in new System.Windows.Controls.Control[] { BtnServerRow, BtnRoutesRow, ModeProxy, ModeTun, ModeWhitelist, ModeManual })
            if (c != null) c.IsEnabled = !busy;
    }

    /// <summary>
    /// Приглушение карточек главной. В тестовом режиме и до загрузки окна — без анимации.
    /// </summary>
    private void SetHeroDim(double target)
    {
        // Changes smaller than 0.005 are ignored, so frequent UI refreshes with the same target do
        // not restart the animation.
        if (HeroDim == null || Math.Abs(_lastHeroDim - target) < 0.005) return;
        _lastHeroDim = target;
        if (App.IsTestMode || !IsLoaded)
        {
            // Passing null removes any running animation; otherwise the animated value would
            // override the direct Opacity assignment.
            HeroDim.BeginAnimation(UIElement.OpacityProperty, null);
            HeroDim.Opacity = target;
            return;
        }
        // Animates from the current opacity to the target over 260 ms with ease-out.
        HeroDim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>
    /// Sets up the hero area. A custom primary action replaces the power button; otherwise the
    /// power button shows powerTag (default "off") and powerEnabled. The optional why text,
    /// secondary action and link each show their element or collapse it and clear the stored
    /// action.
    /// </summary>
    private void ConfigureHeroButtons(
        string? powerTag,
        bool powerEnabled,
        (string Icon, string Title, HeroActionKind Action)? customPrimary = null,
        string? whyText = null,
        (string Icon, string Title, HeroActionKind Action)? secondary = null,
        (string Title, HeroActionKind Action)? link = null)
    {
        if (customPrimary is { } primary)
        {
            BtnPower.Visibility = Visibility.Collapsed;
            BtnHeroCustom.Visibility = Visibility.Visible;
            IconHeroCustom.Data = (Geometry)FindResource(primary.Icon);
            TxtHeroCustom.Text = primary.Title;
            _heroPrimaryAction = primary.Action;
        }
        else
        {
            BtnHeroCustom.Visibility = Visibility.Collapsed;
            BtnPower.Visibility = Visibility.Visible;
            BtnPower.Tag = powerTag ?? "off";
            BtnPower.IsEnabled = powerEnabled;
            _heroPrimaryAction = HeroActionKind.None;
        }

        // Причину блокировки показываем под кольцом, когда она есть; нет — панель свёрнута.
        if (PanelHeroWhy != null && TxtHeroWhy != null)
        {
            TxtHeroWhy.Text = whyText ?? "";
            PanelHeroWhy.Visibility = !string.IsNullOrEmpty(whyText) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (secondary is { } second)
        {
            IconStageAction.Data = (Geometry)FindResource(second.Icon);
            TxtStageAction.Text = second.Title;
            _heroSecondaryAction = second.Action;
            BtnStageAction.Visibility = Visibility.Visible;
        }
        else
        {
            _heroSecondaryAction = HeroActionKind.None;
            BtnStageAction.Visibility = Visibility.Collapsed;
        }

        // Without a BtnHeroLink the link arguments are ignored and _heroLinkAction keeps its
        // previous value.
        if (BtnHeroLink == null) return;
        if (link is { } secondLink)
        {
            var (title, action) = secondLink;
            BtnHeroLink.Content = title;
            _heroLinkAction = action;
            BtnHeroLink.Visibility = Visibility.Visible;
        }
        else
        {
            _heroLinkAction = HeroActionKind.None;
            BtnHeroLink.Visibility = Visibility.Collapsed;
        }
    }
}
