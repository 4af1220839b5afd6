/*
 * Partial of the main window that turns AppState into the hero area: it syncs the admin blocker
 * into the stage list, then picks the stage-reason chip's message, action button and anchor
 * pillar. It also updates the latency metric and places the chip and the pillar tooltips over
 * Beam. Chip and hero buttons all go through RunHeroActionAsync, which dispatches on the
 * HeroActionKind stored at render time. Mode switching persists the choice and may reconnect.
 * Power button, cancel and ConnectAsync share the _connecting, _connectPending, _userStopped and
 * retry-counter fields, so their order of updates matters.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views
{
    /// <summary>Вёрстка главного окна: герой, ступени и метрики обновляются из AppState.</summary>
    public partial class MainWindow
    {
        // ---------------- ступени ----------------

        void UpdateStageUiCore()
        {
            var stages = S.Stages;

            // Keeps the Channel stage in step with the admin blocker: it is marked Need only when
            // not already Need, so the message isn't rewritten each render. Once the blocker
            // clears, a leftover Need on Channel triggers stages.Reset().
            var blocker = GetPreStartBlocker();
            if (blocker == PreStartBlocker.NeedsAdmin && stages[ConnectStage.Channel].Status != StageStatus.Need)
                stages.Need(ConnectStage.Channel, "Виртуальный адаптер может создать только программа, запущенная от имени администратора.");
            else if (blocker != PreStartBlocker.NeedsAdmin && stages[ConnectStage.Channel].Status == StageStatus.Need)
                stages.Reset();

            var mode = EffectiveMode();
            // The third pillar is titled by the effective mode, and the tooltip and latency label
            // use the same mode, so all three agree.
            Beam.ThirdPillarLabel = mode.UsesJoiner() ? "Ответ" : "Сервер";
            bool off = IsBeamOff();
            Beam.Apply(stages, off);

            // --- Причина/следующий шаг чипа ---
            string reasonMsg = "";
            string actionText = "";
            string sub = "";
            bool isWarn = false;
            // Action and anchor are cleared on every call, so a button click can never run the
            // action from an earlier render.
            _stageReasonAction = HeroActionKind.None;
            _stageReasonAnchorIndex = -1;

            // Any nonzero reconnect or rejoin counter counts as an automatic retry, unless the
            // user stopped the connection; BtnPower_Click and CancelOrDisconnectAsync test the
            // same condition.
            bool retrying = !_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0);

            // Branches run in priority order: admin blocker, then retry countdown, then joining
            // the call, then a failed stage, then Windows still pending. Only the first matching
            // branch sets the message.
            if (blocker == PreStartBlocker.NeedsAdmin)
            {
                _stageReasonAnchorIndex = 1;
                reasonMsg = "Нужны права администратора";
                actionText = "Перезапустить";
                _stageReasonAction = HeroActionKind.RestartAdmin;
            }
            else if (retrying)
            {
                // Reads the saved mode rather than EffectiveMode(). A call-rejoin anchors at
                // pillar 1, Channel; a core restart anchors at pillar 0, Core.
                bool wasCall = S.Settings.Mode.UsesJoiner() && _rejoinAttempt > 0;
                _stageReasonAnchorIndex = wasCall ? 1 : 0;
                reasonMsg = wasCall ? $"входим снова · через {_retryRemainingSec} с"
                                    : $"ядро завершилось · повтор через {_retryRemainingSec} с";
                isWarn = true;
            }
            else if (_connecting && mode.UsesJoiner() && stages[ConnectStage.Channel].Status == StageStatus.Running)
            {
                _stageReasonAnchorIndex = 1;
                // A non-null captcha link means the call join is waiting on the VK check, not on
                // the call itself.
                reasonMsg = _captchaUrl != null ? "ждём проверку VK…" : "входим в звонок…";
                isWarn = true;
            }
            else
            {
                var failedAt = stages.FailedAt;
                // The ConnectStage value is used directly as the pillar index that the chip points
                // at.
                if (failedAt.HasValue) _stageReasonAnchorIndex = (int)failedAt.Value;
                switch (failedAt)
                {
                    case ConnectStage.Core:
                        reasonMsg = "Ядро не запустилось";
                        actionText = "Открыть журнал";
                        _stageReasonAction = HeroActionKind.GoLogs;
                        break;
                    case ConnectStage.Channel:
                        reasonMsg = mode.UsesJoiner() ? "Ссылка на звонок устарела" : "Канал не поднялся";
                        // A Channel failure in a TUN mode without admin rights offers a restart as
                        // administrator before any other action.
                        if (mode.UsesTun() && !Elevation.IsAdministrator)
                        {
                            actionText = "Перезапустить";
                            _stageReasonAction = HeroActionKind.RestartAdmin;
                        }
                        else if (mode.UsesJoiner())
                        {
                            actionText = "Вставить новую";
                            _stageReasonAction = HeroActionKind.CallNewLink;
                        }
                        else
                        {
                            actionText = "Открыть журнал";
                            _stageReasonAction = HeroActionKind.GoLogs;
                        }
                        break;
                    case ConnectStage.Server:
                        reasonMsg = mode.UsesJoiner() ? "Нет ответа через звонок" : "Сервер не отвечает";
                        if (mode.UsesJoiner())
                        {
                            actionText = "Переподключить";
                            _stageReasonAction = HeroActionKind.Reconnect;
                        }
                        else if (_interference.Any(Interference.CanStop))
                        {
                            actionText = "Остановить помеху";
                            _stageReasonAction = HeroActionKind.ZapretStopOnly;
                        }
                        else
                        {
                            actionText = "Проверить другие серверы";
                            _stageReasonAction = HeroActionKind.CheckOtherServers;
                        }
                        int probeSec = ServerProbeSecondsAgo();
                        // Counts down to the next probe from the last Server update. Example: last
                        // probe 12 s ago gives "через 18 с"; at 30 s or more it stays at 1,
                        // because of Math.Max.
                        sub = $"повторная проверка через {Math.Max(1, 30 - probeSec)} с";
                        break;
                    case ConnectStage.Windows:
                        reasonMsg = "Windows не видит интернет";
                        actionText = "Переподключить";
                        _stageReasonAction = HeroActionKind.Reconnect;
                        break;
                    case null:
                        // With no failed stage, the chip only appears while the core runs and
                        // Windows is still unconfirmed (Think) or unanswered (Unknown). Any other
                        // case leaves reasonMsg empty, which hides the chip.
                        if (S.Core.State == CoreState.Running && stages[ConnectStage.Windows].Status == StageStatus.Think)
                        {
                            _stageReasonAnchorIndex = 3;
                            reasonMsg = "Windows пока не подтвердила";
                            isWarn = true;
                        }
                        else if (S.Core.State == CoreState.Running && stages[ConnectStage.Windows].Status == StageStatus.Unknown)
                        {
                            _stageReasonAnchorIndex = 3;
                            reasonMsg = "Windows не ответила — проверим через 30 с";
                            isWarn = true;
                        }
                        break;
                }
            }

            // --- показываем/скрываем чип ---
            if (StageReasonPanel != null)
            {
                // The chip needs both a message and an anchor; a message without a pillar to point
                // at is not shown.
                if (reasonMsg.Length > 0 && _stageReasonAnchorIndex >= 0)
                {
                    TxtStageReason.Text = reasonMsg;
                    // Warning text uses --fg-2 with a --brand icon; other reasons use the imprint
                    // and lime fallback colours.
                    TxtStageReason.Foreground = new SolidColorBrush(isWarn
                        ? Color.FromRgb(217, 204, 209)   // --fg-2
                        : Color.FromRgb(243, 231, 234)); // фолбэк imprint
                    IconStageReason.Stroke = new SolidColorBrush(isWarn
                        ? Color.FromRgb(255, 74, 102)    // --brand
                        : Color.FromRgb(243, 169, 60));  // фолбэк lime

                    // The separator and the button appear together, and only when there is both a
                    // label and an action to run.
                    bool hasAction = actionText.Length > 0 && _stageReasonAction != HeroActionKind.None;
                    TxtStageReasonSep.Visibility = hasAction ? Visibility.Visible : Visibility.Collapsed;
                    BtnStageReasonAction.Content = actionText;
                    BtnStageReasonAction.Visibility = hasAction ? Visibility.Visible : Visibility.Collapsed;
                    TxtStageReasonSub.Text = sub;
                    TxtStageReasonSub.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    StageReasonPanel.Visibility = Visibility.Visible;
                    // Metrics are refreshed in both branches. Positioning comes after the text is
                    // set, because PositionStageReason measures the panel's new content.
                    UpdateHeroStageMetrics();
                    PositionStageReason();
                }
                else
                {
                    StageReasonPanel.Visibility = Visibility.Collapsed;
                    UpdateHeroStageMetrics();
                }
            }

            UpdateLatencyMetric();
        }

        /// <summary>
        /// Seconds since the Server stage was last updated, clamped to 0–30. A missing timestamp
        /// gives 0, and so does a future one.
        /// </summary>
        int ServerProbeSecondsAgo()
        {
            var at = S.Stages.LastUpdatedUtc(ConnectStage.Server);
            return at == null ? 0 : Math.Clamp((int)(DateTime.UtcNow - at.Value).TotalSeconds, 0, 30);
        }

        void UpdateLatencyMetric()
        {
            // Returns early if the metric controls aren't loaded yet.
            if (TxtLatencyVal == null) return;
            bool running = S.Core.State == Core.CoreState.Running;
            var server = S.Stages[ConnectStage.Server];

            TxtLatencyLabel.Text = EffectiveMode().UsesJoiner() ? "Ответ через звонок" : "Ответ через туннель";

            // With the core not running, every field is blanked and the value shows a faint dash.
            if (!running)
            {
                TxtLatencyVal.Text = "—";
                TxtLatencyVal.SetResourceReference(TextBlock.ForegroundProperty, "B.TextFaint");
                TxtLatencyUnit.Text = "";
                TxtLatencyAgo.Text = "";
                return;
            }

            int sec = ServerProbeSecondsAgo();
            if (server.Status == StageStatus.Ok && server.Ms > 0)
            {
                // Values below one second show in ms. Larger ones show in seconds with one
                // decimal, formatted in the current culture: 1530 ms becomes 1.5 s, with the
                // culture's decimal separator.
                if (server.Ms < 1000)
                {
                    TxtLatencyVal.Text = server.Ms.ToString();
                    TxtLatencyUnit.Text = "мс";
                }
                else
                {
                    TxtLatencyVal.Text = (server.Ms / 1000.0).ToString("0.0");
                    TxtLatencyUnit.Text = "с";
                }
                TxtLatencyVal.SetResourceReference(TextBlock.ForegroundProperty, "B.Text");
                // 0 or 1 second counts as "just now".
                TxtLatencyAgo.Text = sec <= 1 ? "проверено только что" : $"проверено {sec} с назад";
            }
            else if (server.Status == StageStatus.Failed)
            {
                TxtLatencyVal.Text = "нет";
                TxtLatencyVal.SetResourceReference(TextBlock.ForegroundProperty, "B.Alert");
                TxtLatencyUnit.Text = "ответа";
                // Same countdown as the chip: 30 minus the clamped seconds since the probe, never
                // below 1.
                TxtLatencyAgo.Text = $"повтор через {Math.Max(1, 30 - sec)} с";
            }
            else
            {
                TxtLatencyVal.Text = "—";
                TxtLatencyVal.SetResourceReference(TextBlock.ForegroundProperty, "B.TextFaint");
                TxtLatencyUnit.Text = "";
                // Only a probe in progress shows text here; any other status leaves the line
                // empty.
                TxtLatencyAgo.Text = server.Status == StageStatus.Running ? "проверяем…" : "";
            }
        }

        /// <summary>
        /// Centres the chip under its anchor pillar, keeping 16 px from each edge of Beam.
        /// </summary>
        void PositionStageReason()
        {
            if (StageReasonPanel == null || StageReasonPanel.Visibility != Visibility.Visible || Beam == null)
                return;
            // A Beam 32 px wide or less, before layout for example, leaves no room, so placement
            // is skipped.
            if (_stageReasonAnchorIndex < 0 || Beam.ActualWidth <= 32) return;

            // Measures against Beam's width minus the margins, but never less than 120 px, so
            // DesiredSize is the wrapped width.
            double availableWidth = Math.Max(120, Beam.ActualWidth - 32);
            StageReasonPanel.MaxWidth = availableWidth;
            StageReasonPanel.Measure(new Size(availableWidth, double.PositiveInfinity));
            double width = StageReasonPanel.DesiredSize.Width;
            // Example: Beam 400 wide, chip 200, pillar centre 50 gives x = −50, clamped to 16. The
            // right limit is 400−16−200 = 184; if it falls below 16, minX wins.
            double x = Beam.GetPillarCenterX(_stageReasonAnchorIndex) - width / 2;
            double minX = 16;
            double maxX = Math.Max(minX, Beam.ActualWidth - 16 - width);
            x = Math.Clamp(x, minX, maxX);
            StageReasonPanel.Margin = new Thickness(Math.Round(x), 0, 16, 8);
        }

        // ---------------- команды hero и чипа ----------------

        async void BtnHeroCustom_Click(object sender, RoutedEventArgs e)
            => await RunHeroActionAsync(_heroPrimaryAction);

        /// <summary>
        /// Every hero and chip button stores its HeroActionKind at render time and routes through
        /// RunHeroActionAsync, so the same kind behaves the same from any button.
        /// </summary>
        async void BtnStageAction_Click(object sender, RoutedEventArgs e)
            => await RunHeroActionAsync(_heroSecondaryAction);

        async void BtnHeroLink_Click(object sender, RoutedEventArgs e)
            => await RunHeroActionAsync(_heroLinkAction);

        async void BtnStageReasonAction_Click(object sender, RoutedEventArgs e)
            => await RunHeroActionAsync(_stageReasonAction);

        /// <summary>
        /// Maps each action kind to tab switches, mode radios or connection calls. Kinds without a
        /// case do nothing.
        /// </summary>
        async System.Threading.Tasks.Task RunHeroActionAsync(HeroActionKind action)
        {
            switch (action)
            {
                case HeroActionKind.GoAddServer:
                    TabServers.IsChecked = true;
                    // With no profiles and no subscriptions, focus goes to the empty-state link
                    // box instead of opening the add-server dialog.
                    if (S.Profiles.Count == 0 && S.Subscriptions.Count == 0)
                        TxtEmptyLink?.Focus();
                    else
                        BtnAddServer_Click(this, new RoutedEventArgs());
                    break;
                case HeroActionKind.GoServers:
                    TabServers.IsChecked = true;
                    break;
                case HeroActionKind.CheckOtherServers:
                    TabServers.IsChecked = true;
                    // «Проверить другие серверы» запускает проверку, а не только открывает вкладку.
                    if (BtnPing?.IsEnabled == true)
                        BtnPing_Click(BtnPing, new RoutedEventArgs());
                    break;
                case HeroActionKind.GoApps:
                    TabApps.IsChecked = true;
                    break;
                case HeroActionKind.GoLogs:
                    TabLogs.IsChecked = true;
                    break;
                case HeroActionKind.RestartAdmin:
                    // Action kinds that only switch tabs or mode radios return right away;
                    // connection kinds await their work.
                    RelaunchAsAdmin();
                    break;
                case HeroActionKind.StayOrdinary:
                    // Checking the radio raises Mode_Checked, which saves the mode and may
                    // reconnect.
                    ModeProxy.IsChecked = true;
                    break;
                case HeroActionKind.ModeFull:
                    ModeTun.IsChecked = true;
                    break;
                case HeroActionKind.Reconnect:
                    await ReconnectAsync();
                    break;
                case HeroActionKind.RetryConnect:
                    // Clearing both counters first makes the attempt a fresh manual connect, the
                    // same as the power button.
                    _rejoinAttempt = 0;
                    _reconnectAttempt = 0;
                    await ConnectAsync();
                    break;
                case HeroActionKind.CallNewLink:
                    BeginReplaceWhitelistLink();
                    break;
                case HeroActionKind.ZapretStopAndConnect:
                    {
                        // Clears the pending prompt, stops the first stoppable interference, if
                        // any, then starts an automatic connection.
                        _zapretPromptPending = false;
                        var zapret = _interference.FirstOrDefault(Interference.CanStop);
                        if (zapret != null) await StopInterferenceAsync(zapret);
                        await ConnectAsync(auto: true);
                        break;
                    }
                case HeroActionKind.ZapretStopOnly:
                    {
                        var zapret = _interference.FirstOrDefault(Interference.CanStop);
                        if (zapret != null) await StopInterferenceAsync(zapret);
                        break;
                    }
                case HeroActionKind.ConnectAnyway:
                    _zapretPromptPending = false;
                    // Marks the interference as already asked before the automatic connect.
                    _interferenceAsked = true;
                    await ConnectAsync(auto: true);
                    break;
                case HeroActionKind.ZapretCancelPrompt:
                    _zapretPromptPending = false;
                    // Only the prompt flag changes here, so the UI is refreshed to drop the
                    // prompt.
                    UpdateConnectionUi();
                    break;
            }
        }

        // ---------------- метки ступеней ----------------

        void Beam_MouseMove(object sender, MouseEventArgs e)
        {
            if (PillarTipPopup == null || Beam == null) return;
            // A negative hit means the pointer is between pillars, and the tooltip closes.
            int hit = Beam.HitTestPillar(e.GetPosition(Beam));
            if (hit < 0)
            {
                _hoveredPillar = -1;
                PillarTipPopup.IsOpen = false;
                return;
            }
            // The tooltip is rebuilt only when the pointer moves to another pillar or the popup
            // was closed, not on every mouse move.
            if (_hoveredPillar != hit || !PillarTipPopup.IsOpen)
            {
                _hoveredPillar = hit;
                var tip = S.Stages.Describe((ConnectStage)hit, EffectiveMode(), IsBeamOff());
                TxtPillarTipTitle.Text = tip.Title;
                TxtPillarTipBody.Text = tip.Body;
                TxtPillarTipStatus.Text = tip.StatusText;
                var color = tip.Status switch
                {
                    StageStatus.Ok => Color.FromRgb(201, 214, 204),     // --emerald
                    StageStatus.Failed or StageStatus.Need or StageStatus.Retry => Color.FromRgb(243, 169, 60), // --lime
                    StageStatus.Running => Color.FromRgb(247, 168, 182), // --brand-soft
                    _ => Color.FromRgb(155, 142, 149),                  // --fg-4
                };
                TxtPillarTipStatus.Foreground = new SolidColorBrush(color);
                double centerX = Beam.GetPillarCenterX(hit);
                // The first two pillars get a tooltip on their right, kept clear of Beam's right
                // edge; the others get it on their left, at least 8 px from the start. Example:
                // centre 100 in a 600-wide Beam gives min(122, 368) = 122; pillar 2 at centre 400
                // gives 400−246 = 154.
                PillarTipPopup.HorizontalOffset = hit <= 1
                    ? Math.Min(centerX + 22, Math.Max(12, Beam.ActualWidth - 224 - 8))
                    : Math.Max(8, centerX - 224 - 22);
                // Vertical offset is 12% of Beam's height, at least 6 px.
                PillarTipPopup.VerticalOffset = Math.Max(6, Math.Round(Beam.ActualHeight * 0.12));
                PillarTipPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Clearing _hoveredPillar makes the next move over a pillar rebuild the tooltip.
        /// </summary>
        void Beam_MouseLeave(object sender, MouseEventArgs e)
        {
            _hoveredPillar = -1;
            if (PillarTipPopup != null) PillarTipPopup.IsOpen = false;
        }

        // ---------------- режимы ----------------

        /// <summary>Переключение режима на лету: при запущенном ядре подключение перезапускается без диалога.</summary>
        async void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || rb.Tag is not string tag) return;
            // The radio's Tag picks the mode; an unknown tag falls back to SystemProxy.
            var mode = tag switch { "tun" => RunMode.Tun, "whitelist" => RunMode.Whitelist, "manual" => RunMode.Manual, _ => RunMode.SystemProxy };
            // During initialisation, and during RestoreModeRadio, programmatic checks are ignored,
            // so they neither save nor reconnect.
            if (_initialising) return;

            if (mode == RunMode.Whitelist && !JoinerController.IsInstalled)
            {
                // Whitelist mode needs the joiner file. If it can't be ensured, the radio is put
                // back to the saved mode.
                if (!await EnsureOptionalFileAsync("core/desktop-joiner.exe", "режима «Списки»")) { RestoreModeRadio(); return; }
                // The await lets the user click another mode meanwhile; that later Checked event
                // has taken over.
                if (rb.IsChecked != true) return;  // пользователь успел выбрать другой режим
                UpdateWhitelistUi();
            }

            _zapretPromptPending = false;
            // Compared before saving, so re-checking the current mode saves but never reconnects.
            bool changed = S.Settings.Mode != mode;
            S.Settings.Mode = mode;
            S.SaveSettings();
            UpdateConnectionUi();

            // Only a running core with no connect in progress reconnects on a mode change.
            // Switching to Whitelist never triggers it here.
            if (changed && S.Core.State == CoreState.Running && !_connecting && mode != RunMode.Whitelist)
            {
                S.Log.App(LogLevel.Info, "Режим переключён на «" + ModeText(mode) + "» — переподключаюсь.");
                await ReconnectAsync();
            }
        }

        void RestoreModeRadio()
        {
            // Raising _initialising makes the Checked event from the restore return early. The old
            // value is put back, so a call during initialisation doesn't end it.
            bool saved = _initialising;
            _initialising = true;
            switch (S.Settings.Mode)
            {
                case RunMode.Tun: ModeTun.IsChecked = true; break;
                case RunMode.Whitelist: ModeWhitelist.IsChecked = true; break;
                case RunMode.Manual: ModeManual.IsChecked = true; break;
                default: ModeProxy.IsChecked = true; break;
            }
            _initialising = saved;
        }

        // ---------------- подключение ----------------

        async void BtnPower_Click(object sender, RoutedEventArgs e)
        {
            // An automatic retry in progress counts as an active connection, so the press cancels
            // it rather than starting a new attempt.
            bool retrying = !_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0);
            if (S.Core.State == Core.CoreState.Running || S.Core.State == Core.CoreState.Starting || _connecting || retrying)
                await CancelOrDisconnectAsync();
            else
            {
                // A manual connect starts with both retry counters at zero.
                _rejoinAttempt = 0;
                _reconnectAttempt = 0;
                await ConnectAsync();
            }
        }

        /// <summary>Отмена ручного подключения или разрыв уже поднятого VPN.</summary>
        async System.Threading.Tasks.Task CancelOrDisconnectAsync()
        {
            // Both flags are captured before the state below is cleared; afterwards the retry
            // condition would always read false.
            bool wasConnecting = _connecting || S.Core.State == Core.CoreState.Starting;
            bool wasRetrying = !_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0);
            // _userStopped is set before disconnecting so that ConnectAsync skips any queued
            // attempt.
            _userStopped = true;
            _connectPending = false;
            _zapretPromptPending = false;
            _reconnectAttempt = 0;
            _rejoinAttempt = 0;
            _retryRemainingSec = 0;
            // Cancels a pending reconnect delay, if one exists.
            _reconnectCts?.Cancel();

            await DisconnectAsync();
            // The log tells a cancelled automatic retry apart from a cancelled manual connect;
            // when both apply, the retry message wins.
            if (wasRetrying)
                S.Log.App(LogLevel.Info, "Автоматическое переподключение отменено.");
            else if (wasConnecting)
                S.Log.App(LogLevel.Info, "Подключение отменено.");
        }

        /// <summary>
        /// Re-entrant calls don't run in parallel: a call during a connection only sets
        /// _connectPending, and one follow-up runs afterwards.
        /// </summary>
        async System.Threading.Tasks.Task ConnectAsync(bool auto = false)
        {
            if (_connecting) { _connectPending = true; return; }
            _connecting = true;
            // Records when this attempt began.
            _connectAttemptStartedUtc = DateTime.UtcNow;
            try { await ConnectOnceAsync(auto); }
            finally
            {
                // Cleared in finally, so a failed attempt doesn't block later ones. An exception
                // still skips the follow-up and the reconcile below.
                _connecting = false;
            }

            if (_connectPending)
            {
                _connectPending = false;
                // The queued attempt runs only if the core isn't running and the user hasn't
                // stopped; it is marked automatic.
                if (S.Core.State != CoreState.Running && !_userStopped) await ConnectAsync(auto: true);
            }
            else
            {
                // Without a queued attempt, the live state is reconciled after connecting.
                await ReconcileLiveAsync();
            }
        }
    }
}
