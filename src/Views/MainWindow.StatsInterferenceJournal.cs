/*
 * Keeps the main window's status displays in step with the VPN core: the tray tooltip and icon,
 * the connection detail columns, the session timer, the speed readouts, the card warning about
 * circumvention software running nearby, and the journal tab. Speeds are computed on each stats
 * tick by dividing the growth of the core's byte counters by the time since the previous sample.
 * Interference findings are rescanned on a timer only while the card is on screen. Services
 * stopped from here are recorded in settings so they can be started again on disconnect or on a
 * later launch. Journal events reach queues from other threads; FlushLogUi drains them on the UI
 * thread, and ReloadLogView rebuilds both lists from a full snapshot when a filter changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using WForms = System.Windows.Forms;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chooses the tooltip by priority: a server-stage failure while running comes first, then a
    /// Windows-stage failure, then the three not-running states (starting, retrying, idle), and
    /// only then plain "connected". Does nothing until the tray icon exists.
    /// </summary>
    private void UpdateTrayState(bool running, bool starting, bool retrying, ProfileItem profile)
    {
        if (_tray == null)
            return;

        string place = CleanProfileName(profile);
        string state;
        if (running && S.Stages.FailedAt == ConnectStage.Server)
            state = $"Луч — сервер не отвечает ({place})";
        else if (running && S.Stages.FailedAt == ConnectStage.Windows)
            state = "Луч — нет интернета Windows";
        else if (!running)
            state = starting ? "Луч — подключение…" : retrying ? "Луч — переподключение…" : "Луч — не подключено";
        else
            state = $"Луч — подключено ({place})";
        // Longer texts are cut to their first 62 characters plus an ellipsis, so the result is
        // never over 63 characters. For example, a 70-character state becomes 62 characters plus
        // "…".
        _tray.Text = state.Length <= 63 ? state : state[..62] + "…";

        // Иконку меняем только при смене состояния: повторять каждую секунду бессмысленно.
        bool connected = running && S.Stages.FailedAt != ConnectStage.Server;
        // A Windows-stage failure still counts as connected here, because only a server failure
        // clears the flag. The icon therefore stays "on" while the tooltip reports no Windows
        // internet.
        if (_iconShowsConnected != connected)
        {
            System.Drawing.Icon? icon = connected ? _iconOn : _iconOff;
            // If the chosen icon was not loaded, the current icon stays. The flag is still
            // updated, so no new attempt is made until the state flips again.
            if (icon != null)
                _tray.Icon = icon;
            _iconShowsConnected = connected;
        }
        // The tray menu is resynced on every call, not only when the icon changes.
        SyncTrayMenu();
    }

    /// <summary>
    /// Returns early while the detail text blocks have not been created yet.
    /// </summary>
    private void RenderConnectionDetails()
    {
        if (TxtDetailCol1Label == null)
            return;

        RunMode mode = EffectiveMode();
        // Joiner modes show the call platform and the routing set. Every other mode shows the
        // profile's protocol and address.
        if (mode.UsesJoiner())
        {
            // The platform from the whitelist link takes precedence; the value from settings is
            // used only when there is no link.
            string platform = PlatformName(S.WhitelistLink?.Platform ?? S.Settings.WhitelistPlatform);
            TxtDetailCol1Label.Text = "Канал";
            TxtDetailCol1Val.Text = "видеозвонок " + platform;
            TxtDetailCol2Label.Text = "Режим";
            TxtDetailCol2Val.Text = "Списки · виртуальный адаптер";
            TxtDetailCol3Label.Text = "Маршруты";
            TxtDetailCol3Val.Text = S.ActiveRouting.Name;
        }
        else
        {
            // While the core is running, the profile it was started with is shown, falling back to
            // the selected one. This way the details describe the live connection even if the user
            // has since picked another profile.
            ProfileItem profile = S.Core.State == CoreState.Running ? S.Core.ActiveProfile ?? S.ActiveProfile : S.ActiveProfile;
            TxtDetailCol1Label.Text = "Протокол";
            TxtDetailCol1Val.Text = profile?.DisplayProtocol ?? "—";
            TxtDetailCol2Label.Text = "Адрес";
            TxtDetailCol2Val.Text = profile?.DisplayAddress ?? "—";
            TxtDetailCol3Label.Text = "Режим";
            // Any mode other than Tun or Manual falls to the default label for the system proxy.
            TxtDetailCol3Val.Text = mode switch
            {
                RunMode.Tun => "Полный · виртуальный адаптер",
                RunMode.Manual => "Только порт",
                _ => "Обычный · системный прокси"
            };
        }
        // The fourth column is set to the same engine name in every mode.
        TxtDetailCol4Val.Text = "Xray";
    }

    /// <summary>
    /// Время в сессии и пинг до сервера.
    /// </summary>
    private void UpdateUptime()
    {
        // With no start time, the method returns at once, leaving the timer text and latency as
        // they were.
        if (S.Core.StartedAt is not {} started)
            return;
        TimeSpan up = DateTime.Now - started;
        // Hours come from TotalHours, so the count keeps growing past a day. For example, 26 h 5
        // min 3 s shows as "26:05:03".
        TxtHeroSession.Text = $"{(int)up.TotalHours:00}:{up:mm\\:ss}";
        UpdateLatencyMetric();
        // While the server stage is failing, the stage display is redrawn on every tick as well.
        if (S.Stages.FailedAt == ConnectStage.Server)
            UpdateStageUi();
    }

    /// <summary>
    /// Seconds are dropped and whole hours and minutes are kept. For example: zero or negative
    /// gives "0 мин"; 45 s gives "меньше минуты"; 90 min gives "≈ 1 ч 30 мин"; exactly 25 h gives
    /// "≈ 25 ч 0 мин".
    /// </summary>
    private static string ApproxDuration(TimeSpan left)
    {
        if (left <= TimeSpan.Zero)
            return "0 мин";
        int h = (int)left.TotalHours;
        int m = left.Minutes;
        if (h == 0 && m == 0)
            return "меньше минуты";
        // At this point h is 0 and m is above 0, so only minutes are shown.
        if (h <= 0)
            return $"≈ {m} мин";
        return $"≈ {h} ч {m} мин";
    }

    /// <summary>
    /// Capitalised title for each mode; any mode not listed, Manual included, maps to the port-only
    /// title.
    /// </summary>
    private static string ModeDisplayTitle(RunMode m) => m switch
    {
        RunMode.Tun => "Полный",
        RunMode.Whitelist => "Списки",
        RunMode.SystemProxy => "Обычный",
        _ => "Только порт"
    };

    /// <summary>
    /// Lower-case form of the same names for use inside sentences; unlisted modes also fall to
    /// port-only.
    /// </summary>
    private static string ModeText(RunMode m) => m switch
    {
        RunMode.Tun => "полный",
        RunMode.Whitelist => "белые списки",
        RunMode.SystemProxy => "обычный",
        _ => "только порт"
    };

    /// <summary>
    /// Does nothing unless both text blocks exist. A null speed shows a dash in the faint colour
    /// with an empty unit.
    /// </summary>
    private static void SetSpeedMetric(TextBlock? valBlock, TextBlock? unitBlock, double? bytesPerSecond)
    {
        if (valBlock == null || unitBlock == null)
            return;
        if (bytesPerSecond == null)
        {
            valBlock.Text = "—";
            valBlock.SetResourceReference(TextBlock.ForegroundProperty, "B.TextFaint");
            unitBlock.Text = "";
            return;
        }
        // The formatted speed is split at its first space into number and unit, so each can be
        // styled separately.
        string formatted = CoreStats.FormatSpeed(bytesPerSecond.Value);
        int space = formatted.IndexOf(' ');
        // A string with no space, or one that starts with a space, goes entirely into the value
        // block.
        if (space > 0)
        {
            valBlock.Text = formatted[..space];
            unitBlock.Text = formatted[(space + 1)..];
        }
        else
        {
            valBlock.Text = formatted;
            unitBlock.Text = "";
        }
        // Restores the normal colour, which the null branch may have replaced with the faint one.
        valBlock.SetResourceReference(TextBlock.ForegroundProperty, "B.Text");
    }

    /// <summary>
    /// Skips the query unless the core is running with a positive API port and stats are enabled in
    /// settings.
    /// </summary>
    private async void OnStatsTick(object? sender, EventArgs e)
    {
        if (S.Core.State != CoreState.Running || S.Core.ApiPort <= 0 || !S.Settings.EnableStats)
            return;
        // A failed query leaves the previous sample in place, so the next good sample measures
        // across the gap.
        TrafficSample? current = await CoreStats.QueryAsync(S.Core.ApiPort);
        if (current == null)
            return;
        DateTime now = DateTime.Now;
        if (_lastSample != null)
        {
            double seconds = (now - _lastSampleAt).TotalSeconds;
            // Intervals of 0.1 s or less are too short for a stable rate and show nothing. For
            // example, 1,000,000 more downlink bytes over 2 s gives 500,000 bytes per second.
            if (seconds > 0.1)
            {
                // Счётчики сбрасываются при перезапуске Xray: отрицательная разница означает сброс, и скорость тогда нулевая.
                double up = Math.Max(0, current.UplinkBytes - _lastSample.UplinkBytes) / seconds;
                double down = Math.Max(0, current.DownlinkBytes - _lastSample.DownlinkBytes) / seconds;
                SetSpeedMetric(TxtUpVal, TxtUpUnit, up);
                SetSpeedMetric(TxtDownVal, TxtDownUnit, down);
            }
        }
        // The baseline is replaced even when no speed was shown, so a very short interval simply
        // resets it.
        _lastSample = current;
        _lastSampleAt = now;
    }

    // ==================================================================
    // «Что мешает»
    // ==================================================================

    private void InitInterference()
    {
        // Each tick of the interference timer rescans and redraws the card; UpdateInterferenceUi
        // decides whether the timer keeps running.
        _interferenceTimer.Tick += (_, _) => UpdateInterferenceUi();

        // Событие может прийти из другого потока — переносим его в поток интерфейса.
        S.Log.Interference += hint => Dispatcher.Invoke(() =>
        {
            _interferenceHint = hint;
            S.Log.App(LogLevel.Warning, "Похоже на помеху от программы обхода блокировок: " + hint.Reason);
            UpdateInterferenceUi();
        });
        // The restore task is not awaited. The card below is drawn once its synchronous part has
        // run, possibly before any service is back.
        RestoreStrandedAsync();
        UpdateInterferenceUi();
    }

    /// <summary>
    /// Returns while the card does not exist yet.
    /// </summary>
    private void UpdateInterferenceUi()
    {
        if (CardInterference == null)
            return;

        // With warnings turned off, the card flag and any pending prompt are cleared and the timer
        // is stopped, so nothing rescans.
        if (!S.Settings.WarnAboutInterference)
        {
            _interferenceCardWanted = false;
            _zapretPromptPending = false;
            _interferenceTimer.Stop();
            RefreshHomeNotices();
            return;
        }

        // This is an unforced scan. The pre-connect check passes force: true, and the stop and
        // restore paths call Invalidate before redrawing.
        _interference = InterferenceScan.Now(force: false);
        bool shows = _interference.Count > 0 || _interferenceHint != null;
        _interferenceCardWanted = shows;
        if (shows)
        {
            // Scan findings take precedence; the Detail text of the log-based hint is used only
            // when the scan finds nothing.
            TxtInterferenceHint.Text = _interference.Count > 0
                ? Interference.CardText(_interference) + (S.Settings.RestoreInterferenceOnDisconnect ? " После отключения Луч вернёт её." : "")
                : _interferenceHint!.Detail;
            // Only the first stoppable finding decides whether the button is shown and what it
            // says.
            InterferenceFinding? stoppable = _interference.FirstOrDefault(Interference.CanStop);
            BtnInterferenceStop.Visibility = stoppable == null ? Visibility.Collapsed : Visibility.Visible;
            // The tool name appears on the button only when running as administrator. Without
            // those rights, pressing it leads to the relaunch prompt instead.
            BtnInterferenceStop.Content = stoppable == null ? "Остановить" : (Elevation.IsAdministrator ? "Остановить " + stoppable.Tool : "Остановить");
        }
        else
        {
            // Nothing was found, so a prompt waiting on the Connect tab no longer applies.
            _zapretPromptPending = false;
        }
        RefreshHomeNotices();

        // Повторно сканируем по таймеру, только пока карточка видна на вкладке «Подключение».
        bool wantScan = shows && IsVisible && WindowState != WindowState.Minimized && PageConnect?.Visibility == Visibility.Visible;
        // The timer is started or stopped only when the wanted state differs from its current one.
        if (wantScan != _interferenceTimer.IsEnabled)
        {
            if (wantScan) _interferenceTimer.Start(); else _interferenceTimer.Stop();
        }
    }

    private async void BtnInterferenceStop_Click(object sender, RoutedEventArgs e)
    {
        // The target is taken again from the latest scan, not from what the button showed when it
        // was drawn.
        InterferenceFinding? target = _interference.FirstOrDefault(Interference.CanStop);
        if (target == null)
        {
            ShowNotice("Эту программу нельзя остановить отсюда — закройте её сами.", null, null, null, "info");
            return;
        }

        // The confirmation text tells the user whether the service will come back after
        // disconnecting, depending on the restore setting.
        bool confirm = PromptWindow.ShowConfirm(this,
            "Остановить " + target.Tool + "?",
            $"Будет остановлена служба «{target.ServiceName}» ({target.Tool}).\n\n" +
            (S.Settings.RestoreInterferenceOnDisconnect
                ? "После отключения VPN «Луч» запустит её обратно. Автозапуск не меняется."
                : "Автозапуск не меняется — после перезагрузки компьютера она включится снова."),
            "Остановить");
        if (!confirm)
            return;

        await StopInterferenceAsync(target);
    }

    private async Task StopInterferenceAsync(InterferenceFinding target)
    {
        string? name = target.ServiceName;
        // Findings without a service name return silently, with no notice.
        if (name == null)
            return;

        // Without administrator rights the service is not touched in this process. The user may
        // only agree to a relaunch, which is passed whether the core is currently running.
        if (!Elevation.IsAdministrator)
        {
            bool relaunch = PromptWindow.ShowConfirm(this, "Нужны права администратора",
                $"Чтобы остановить чужую службу ({target.Tool}), нужны права администратора.\n\n" +
                "Перезапустить «Луч» от имени администратора?",
                "Перезапустить");
            if (relaunch)
                await RelaunchElevatedAsync(S.Core.State == CoreState.Running);
            return;
        }

        // Служба может остановиться не сразу — ждём её и сообщаем результат, а не «готово» вслепую.
        (bool ok, string error) = await Task.Run(() => ServiceControl.Stop(name, TimeSpan.FromSeconds(10)));
        // The stop is waited on for up to 10 seconds on a worker thread, and its reported result
        // decides between the two branches.
        if (ok)
        {
            // Запоминаем, что остановили мы — иначе после отключения VPN вернуть её не сможем.
            if (!S.Settings.InterferenceStoppedByUs.Contains(name))
                S.Settings.InterferenceStoppedByUs.Add(name);
            // Settings are saved at once, so the recorded name survives to a later launch, where
            // RestoreStrandedAsync can find it.
            S.SaveSettings();
            S.Log.App(LogLevel.Info, $"Служба {name} ({target.Tool}) остановлена по нажатию пользователя.");
            ShowNotice(target.Tool + " остановлен.",
                S.Settings.RestoreInterferenceOnDisconnect ? "После отключения Луч запустит его снова." : null,
                null, null, "ok");
        }
        else
        {
            // A failed stop is logged and shown, and the name is not added to the list.
            S.Log.App(LogLevel.Warning, "Не удалось остановить службу " + name + ": " + error);
            ShowNotice("Не удалось остановить " + target.Tool + ".", error, null, null, "warn");
        }

        // Both outcomes clear the pending prompt, invalidate the scan and redraw the card and the
        // connection area.
        _zapretPromptPending = false;
        InterferenceScan.Invalidate();
        UpdateInterferenceUi();
        UpdateConnectionUi();
    }

    /// <summary>
    /// The warning is switched off in saved settings, not just hidden. The checkbox is unticked if
    /// it exists, and the redraw then takes the disabled branch, which stops the timer.
    /// </summary>
    private void BtnInterferenceIgnore_Click(object sender, RoutedEventArgs e)
    {
        S.Settings.WarnAboutInterference = false;
        S.SaveSettings();
        if (ChkWarnInterference != null)
            ChkWarnInterference.IsChecked = false;
        UpdateInterferenceUi();
        UpdateConnectionUi();
    }

    /// <summary>Проверка перед подключением: true — можно подключаться, false — пользователю показан выбор на вкладке «Подключение».</summary>
    private Task<bool> CheckInterferenceBeforeConnectAsync(bool auto)
    {
        // The task is always already completed; all work here is synchronous.
        if (!S.Settings.WarnAboutInterference)
            return Task.FromResult(true);

        // A forced scan, so the decision before connecting rests on current findings.
        _interference = InterferenceScan.Now(force: true);
        if (_interference.Count == 0)
            return Task.FromResult(true);

        // The card is refreshed even when the connection will go ahead.
        UpdateInterferenceUi();

        // При автоподключении и после отказа пользователя — не мучаем его диалогом.
        if (auto || _interferenceAsked)
            return Task.FromResult(true);

        // With nothing stoppable, the flag is set and a notice is shown. Later calls then return
        // true at the auto or asked check, before reaching this point.
        if (!_interference.Any(Interference.CanStop))
        {
            // Остановить отсюда нечего — только пояснение.
            _interferenceAsked = true;
            ShowNotice("Рядом работает программа обхода блокировок.",
                Interference.CardText(_interference), null, null, "warn");
            return Task.FromResult(true);
        }

        // Показываем выбор на вкладке «Подключение».
        if (!IsVisible && !App.IsTestMode)
            RestoreFromTray();

        // Switches to the Connect tab and marks the prompt as pending. Returning false tells the
        // caller not to connect yet, leaving the choice to the card.
        TabConnect.IsChecked = true;
        _zapretPromptPending = true;
        UpdateConnectionUi();
        return Task.FromResult(false);
    }

    /// <summary>Возвращает остановленную программу обхода блокировок обратно; вызывается при отключении VPN.</summary>
    private async Task RestoreInterferenceAsync()
    {
        // Does nothing unless restoring is enabled and some service is recorded.
        if (!S.Settings.RestoreInterferenceOnDisconnect)
            return;
        if (S.Settings.InterferenceStoppedByUs.Count == 0)
            return;

        // Loops over a copy, because successful starts remove names from the list being walked.
        // Names that fail to start stay recorded for the next attempt.
        foreach (string name in S.Settings.InterferenceStoppedByUs.ToArray())
        {
            (bool ok, string error) = await Task.Run(() => ServiceControl.Start(name, TimeSpan.FromSeconds(10)));
            if (ok)
            {
                S.Settings.InterferenceStoppedByUs.Remove(name);
                S.Log.App(LogLevel.Info, "Служба " + name + " возвращена в работу.");
            }
            else
            {
                S.Log.App(LogLevel.Warning, "Не удалось вернуть службу " + name + ": " + error);
            }
        }
        // Saved once after every attempt, whether any start succeeded or not.
        S.SaveSettings();
        InterferenceScan.Invalidate();
        UpdateInterferenceUi();
    }

    /// <summary>
    /// Если прошлый запуск остановил программу обхода блокировок и так и не вернул её — возвращаем сейчас
    /// или сообщаем об этом в журнале.
    /// </summary>
    private async Task RestoreStrandedAsync()
    {
        if (S.Settings.InterferenceStoppedByUs.Count == 0)
            return;

        // Пока VPN запускается или работает, ничего не трогаем.
        if (S.Core.State is CoreState.Starting or CoreState.Running)
            return;
        if (_connecting)
            return;
        // When this launch will auto-connect and there is a profile to connect with, the services
        // stay stopped. Without a profile no connection can start, so restoring goes ahead.
        if (App.ConnectRequested || S.Settings.ConnectOnStart)
        {
            if (S.ActiveProfile != null)
                return;
        }

        // Restores only when that setting is on. Otherwise the names are logged as a warning and
        // stay recorded.
        if (S.Settings.RestoreInterferenceOnDisconnect)
        {
            await RestoreInterferenceAsync();
            return;
        }

        string lastNames = string.Join(", ", S.Settings.InterferenceStoppedByUs);
        S.Log.App(LogLevel.Warning, $"В прошлый раз «Луч» остановил службу {lastNames} и не вернул её. Запустите её сами или включите возврат в настройках.");
    }

    // ==================================================================
    // «Журнал»: события от ядра приходят из другого потока; пишем в очередь, а отрисовку
    // обновляет таймер на вкладке — так поток не заливает UI и вкладка остаётся отзывчивой.
    // ==================================================================

    private void OnLogEntry(LogEntry e)
    {
        // Only queues the entry; no UI object is touched, so callers on other threads do not need
        // the dispatcher.
        _pendingLogs.Enqueue(e);
    }

    private void OnConnectionEvent(ConnectionEvent c)
    {
        _pendingConns.Enqueue(c);
    }

    /// <summary>
    /// Called on the UI thread to move queued log and connection events into the visible lists.
    /// </summary>
    private void FlushLogUi()
    {
        // На других вкладках эта работа не нужна.
        if (PageLogs.Visibility != Visibility.Visible)
        {
            // Entries dropped here are not counted; ReloadLogView recounts everything from the
            // full snapshot.
            _pendingLogs.Clear();
            _pendingConns.Clear();
            return;
        }

        int logsAdded = 0;
        while (_pendingLogs.TryDequeue(out var e))
        {
            // Every entry is counted by level whatever the filter is, while only matching entries
            // become rows.
            _counts.Add(e.Level);
            if (MatchesLog(e))
            {
                _logRows.Add(new LogRow(e));
                _logMatched++;
                logsAdded++;
            }
        }

        int connsAdded = 0;
        bool newProgram = false;
        while (_pendingConns.TryDequeue(out var c))
        {
            _connTotal++;
            // HashSet.Add returns true only for a name it has not seen, so the program filter list
            // is rebuilt only when a new program appears.
            if (c.Process != null && _seenPrograms.Add(c.Process))
                newProgram = true;
            ConnRow row = BuildConnRow(c);
            if (MatchesConnRow(c, row))
            {
                _connRows.Add(row);
                _connMatched++;
                connsAdded++;
            }
        }
        if (newProgram)
            RefreshProcessFilter();

        if (logsAdded > 0)
        {
            // Trimming after adding keeps at most MaxVisibleRows rows, dropping the oldest first.
            TrimTo(_logRows, MaxVisibleRows);
            // Scrolls only the list that is currently shown, and only when auto-scroll is ticked.
            if (ChkAutoScroll.IsChecked == true && ListLogs.Visibility == Visibility.Visible)
                ScrollToEnd(ListLogs);
        }
        if (connsAdded > 0)
        {
            TrimTo(_connRows, MaxVisibleRows);
            if (ChkAutoScroll.IsChecked == true && ListConnections.Visibility == Visibility.Visible)
                ScrollToEnd(ListConnections);
        }
        // The header is recomputed only when a row was actually added.
        if (logsAdded > 0 || connsAdded > 0)
            UpdateLogHeader();
    }

    private void TxtLogSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Событие может сработать ещё до создания списка — тогда трогать его бессмысленно.
        if (ListLogs == null)
            return;
        // The query is trimmed, and the whole view is rebuilt, because rows already shown were
        // filtered with the old text.
        _logQuery = TxtLogSearch.Text.Trim();
        ReloadLogView();
    }

    private bool MatchesLog(LogEntry e)
    {
        // An entry passes when its level compares at or below _logFilter; UpdateLogHeader treats
        // Debug as the unfiltered setting.
        if (e.Level > _logFilter)
            return false;
        // The message search ignores case using the current culture.
        if (_logQuery.Length > 0
            && !e.Message.Contains(_logQuery, StringComparison.CurrentCultureIgnoreCase))
            return false;
        return true;
    }

    private void UpdateLogHeader()
    {
        if (TxtLogHeader == null)
            return;

        // The header, dot and empty states follow whichever view is selected: connections or log
        // entries.
        bool connections = ViewConnections?.IsChecked == true;
        int totalNow = connections ? _connTotal : _counts.Total;

        int visibleCount = connections ? _connRows.Count : _logRows.Count;
        // "None" is based on totals, not on visible rows. No entries at all shows the empty panel;
        // entries hidden by filters show the no-match text instead.
        bool hasNone = totalNow == 0;
        bool running = S.Core.State == CoreState.Running;
        if (BtnLogCopy != null) BtnLogCopy.IsEnabled = visibleCount > 0;
        if (BtnLogClear != null) BtnLogClear.IsEnabled = !hasNone;

        // Точка перед заголовком — статусная: «сейчас собирается лог» (живое подключение) или «закрыто/старое».
        if (DotLogLive != null)
        {
            // In the connections view the dot is live whenever something exists; in the log view
            // the core must also be running.
            bool isLive = !hasNone && (connections || running);
            DotLogLive.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, isLive ? "B.Accent" : "B.TextFaint");
        }

        if (PanelLogsEmpty != null && TxtLogsNoMatch != null)
        {
            PanelLogsEmpty.Visibility = hasNone ? Visibility.Visible : Visibility.Collapsed;
            TxtLogsNoMatch.Visibility = !hasNone && visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (hasNone && TxtLogsEmptyHint != null)
            {
                TxtLogsEmptyHint.Text = connections
                    ? "Соединения появятся, когда через Луч пойдёт трафик."
                    : "Записи появятся при следующем подключении. Старые файлы журнала лежат в папке логов.";
            }

        }

        if (hasNone)
        {
            TxtLogHeader.Text = "Записей нет";
            TxtLogCounts.Text = "";
            return;
        }

        // A filter counts as active if there is search text, a program filter in the connections
        // view, or any level other than Debug in the log view. Only then is the found count
        // appended.
        bool filtering = _logQuery.Length > 0
                         || (connections && _programFilter != null)
                         || (!connections && _logFilter != LogLevel.Debug);
        if (connections)
        {
            TxtLogHeader.Text = $"Сегодня · {Plural(_connTotal, "соединение", "соединения", "соединений")}"
                                + (filtering ? $" · найдено {_connMatched}" : "") + " · новые снизу";
            TxtLogCounts.Text = "";
        }
        else
        {
            TxtLogHeader.Text = $"Сегодня · {Plural(_counts.Total, "запись", "записи", "записей")}"
                                + (filtering ? $" · найдено {_logMatched}" : "");
            // Only non-zero levels are listed. Info uses the bare number, while warnings and
            // errors go through Plural for the noun form.
            var parts = new List<string>();
            if (_counts.Info > 0) parts.Add($"{_counts.Info} инфо");
            if (_counts.Warnings > 0) parts.Add(Plural(_counts.Warnings, "предупреждение", "предупреждения", "предупреждений"));
            if (_counts.Errors > 0) parts.Add(Plural(_counts.Errors, "ошибка", "ошибки", "ошибок"));
            TxtLogCounts.Text = string.Join(" · ", parts);
        }
    }

    private void BtnTraceStop_Click(object sender, RoutedEventArgs e)
    {
        // Stopping works only by unticking ChkDebugTrace, so the checkbox's own handlers do the
        // actual work.
        ChkDebugTrace.IsChecked = false;
    }

    /// <summary>
    /// Removes from the front, so the oldest rows go first. For example, 1003 rows with a limit of
    /// 1000 means 3 removals; a zero or negative excess removes nothing.
    /// </summary>
    private static void TrimTo<T>(System.Collections.ObjectModel.ObservableCollection<T> rows, int max)
    {
        int excess = rows.Count - max;
        for (int i = 0; i < excess; i++)
            rows.RemoveAt(0);
    }

    private static void ScrollToEnd(ListBox list)
    {
        // ScrollIntoView needs an item, so an empty list is skipped.
        if (list.Items.Count == 0)
            return;
        try
        {
            list.ScrollIntoView(list.Items[list.Items.Count - 1]);
        }
        catch
        {
            // список мог очиститься гонкой — не страшно
        }
    }

    /// <summary>Перебирает всё содержимое журнала заново.</summary>
    private void ReloadLogView()
    {
        // Level counts are zeroed and rebuilt from the whole snapshot, replacing anything
        // FlushLogUi counted or skipped.
        var all = S.Log.Snapshot();
        _counts.Total = _counts.Info = _counts.Warnings = _counts.Errors = 0;
        foreach (var e in all)
            _counts.Add(e.Level);

        _logRows.Clear();
        var matched = all.Where(MatchesLog).ToList();
        // The found count covers all matches, while only the last MaxVisibleRows matches become
        // rows. The header number can therefore be larger than the list.
        _logMatched = matched.Count;
        foreach (var e in matched.TakeLast(MaxVisibleRows))
            _logRows.Add(new LogRow(e));

        // Connections get the same treatment: the total counts every event, and the rows keep only
        // the newest matches.
        var conns = S.Log.Connections();
        _connTotal = conns.Count;
        _connRows.Clear();
        var connMatched = new List<ConnRow>();
        foreach (var c in conns)
        {
            ConnRow row = BuildConnRow(c);
            if (MatchesConnRow(c, row))
                connMatched.Add(row);
        }
        _connMatched = connMatched.Count;
        foreach (var row in connMatched.TakeLast(MaxVisibleRows))
            _connRows.Add(row);

        UpdateLogHeader();
        // Both lists are scrolled here, whichever one is visible.
        if (ChkAutoScroll.IsChecked == true)
        {
            ScrollToEnd(ListLogs);
            ScrollToEnd(ListConnections);
        }
    }

    private void LogView_Checked(object sender, RoutedEventArgs e)
    {
        // Ignored until the connections list exists. The tag "connections" selects that view; any
        // other tag selects the log view.
        if (sender is not RadioButton rb || rb.Tag is not string tag || ListConnections == null)
            return;
        bool connections = tag == "connections";

        // Уровень лога для соединений не действует — прячем список уровней и показываем программы.
        ListLogs.Visibility = connections ? Visibility.Collapsed : Visibility.Visible;
        ListConnections.Visibility = connections ? Visibility.Visible : Visibility.Collapsed;
        CmbLogLevel.Visibility = connections ? Visibility.Collapsed : Visibility.Visible;
        CmbProcess.Visibility = connections ? Visibility.Visible : Visibility.Collapsed;
        // The search box Tag text changes to describe which fields are searched in each view.
        TxtLogSearch.Tag = connections ? "Поиск по адресу, программе или правилу" : "Поиск по тексту";
        TxtLogCounts.Visibility = connections ? Visibility.Collapsed : Visibility.Visible;
        // The program list is rebuilt on entering the connections view, so it includes programs
        // seen while the other view was shown.
        if (connections)
            RefreshProcessFilter();
        if (connections && ChkAutoScroll.IsChecked == true)
            ScrollToEnd(ListConnections);
        UpdateLogHeader();
    }

    // ------------------------------------------------------------------
    // «Журнал соединений»: какие программы и сайты проходили через VPN и куда их направляли
    // ------------------------------------------------------------------

    /// <summary>Подходит ли соединение под текущие фильтры (программа и поиск).</summary>
    private bool MatchesConnRow(ConnectionEvent c, ConnRow row)
    {
        // The program filter requires an exact, case-insensitive match. When a filter is set,
        // events with no process never pass.
        if (_programFilter != null && !string.Equals(c.Process, _programFilter, StringComparison.OrdinalIgnoreCase))
            return false;
        // The query passes if it appears in the target, the program or the rule text; the rule is
        // compared using the current culture.
        if (_logQuery.Length > 0
            && !row.Target.Contains(_logQuery, StringComparison.OrdinalIgnoreCase)
            && !row.ProcessText.Contains(_logQuery, StringComparison.OrdinalIgnoreCase)
            && !row.RuleText.Contains(_logQuery, StringComparison.CurrentCultureIgnoreCase))
            return false;
        return true;
    }

    /// <summary>Готовит строку журнала с человеческими названиями вместо идентификаторов.</summary>
    private ConnRow BuildConnRow(ConnectionEvent c)
    {
        (string box, string tag) = ResolveOutboundDisplay(c.Outbound);
        // The route text with its tag and the rule name are resolved for each event, so search and
        // display both use the readable names.
        string rule = ResolveRuleName(c);
        return new ConnRow(c.TimeText, c.Target, box, c.ProcessText, rule, tag);
    }

    /// <summary>Человеческое название маршрута, найденного Xray-ом. Id исходящих
    /// Луч создаёт сам, так что их список известен заранее.</summary>
    private (string Text, string Tag) ResolveOutboundDisplay(string outbound)
    {
        // Fixed outbound ids are mapped to readable text. "dns-out" is labelled DNS but shares the
        // "direct" tag.
        switch (outbound)
        {
            case "proxy": return ("через VPN", "proxy");
            case "direct": return ("напрямую", "direct");
            case "block": return ("заблокировано", "block");
            case "dns-out": return ("DNS", "direct");
        }
        // Ids starting with "srv-" carry a profile id after the prefix; for example, "srv-abc"
        // looks up profile "abc". An unknown id falls back to the generic VPN label.
        if (outbound.StartsWith("srv-", StringComparison.Ordinal))
        {
            string id = outbound[4..];
            ProfileItem? profile = S.Profiles.FirstOrDefault(p => p.Id == id);
            return profile == null ? ("через VPN", "proxy") : ("через «" + CleanProfileName(profile) + "»", "proxy");
        }
        // Any other id is shown as it stands, with the "other" tag.
        return (outbound, "other");
    }
}
