/*
 * Partial MainWindow code that pushes routing and settings changes into an already running core
 * and keeps the home screen in step with core state. ApplyLiveAsync is the shared path:
 * ApplyRoutingAsync and the migration handler call it, it tries a hot apply through
 * S.Core.ApplyRoutingAsync, falls back to a reconnect when that is allowed, and returns a status
 * string. ShowRoutingNotice turns that string into a notice by matching its exact prefixes, so the
 * wording in both places must stay in sync. RefreshHomeNotices picks which home cards are visible
 * and records their count in _shownHomeNoticeCount, which UpdateHeroStageMetrics then uses to size
 * the hero and beam. EffectiveMode, IsBeamOff and GetPreStartBlocker read the same shared flags
 * (_connecting, _userStopped, the reconnect and rejoin counters) together with core state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using LiteVpn.Views.Controls;

namespace LiteVpn.Views;

public partial class MainWindow
{
    /// <summary>
    /// Применить маршрутизацию и настройки к ядру, которое уже работает.
    /// </summary>
    private async Task<string> ApplyLiveAsync(string what)
    {
        // With no running core there is nothing to push, so the caller's already saved change is
        // only reported as saved.
        if (S.Core.State != CoreState.Running)
            return "Сохранено.";

        // Snapshot of the session start time, compared after the await below to tell whether the
        // core was restarted in between.
        var session = S.Core.StartedAt;
        // The core may run in a different mode than the one now in settings, so the routing is
        // built for the mode the core actually runs and the live mode is not changed under it.
        var settings = S.Settings.Mode == S.Core.RunningMode
            ? S.Settings
            : S.Settings.WithMode(S.Core.RunningMode);

        var result = await S.Core.ApplyRoutingAsync(S.ActiveRouting, settings, S.Profiles.ToList());

        // Applied, NotRunning and Failed return here; any other kind falls through to the
        // reconnect path below, with result.Message carried into the log lines.
        switch (result.Kind)
        {
            case XrayController.ApplyKind.Applied:
                // ShowRoutingNotice matches the "Применено. Действует" prefix of this exact text
                // to offer a reconnect.
                return "Применено. Действует для новых соединений.";

            case XrayController.ApplyKind.NotRunning:
                // Состояние пересчитали, пока ждали ответа: ядро могло успеть упасть.
                return "Сохранено.";

            case XrayController.ApplyKind.Failed:
                // Ядро не приняло изменение: работают прежние правила.
                S.Log.App(LogLevel.Warning, $"{what}: ядро не приняло изменение ({result.Message}). Работают прежние правила.");
                // ShowRoutingNotice matches the "Ядро не приняло" prefix of this text to show the
                // warning card that links to the log.
                return $"Ядро не приняло правила: {result.Message}. Работают прежние.";
        }

        // Re-checked after the await: if the core stopped, was restarted (StartedAt differs from
        // the snapshot) or the user pressed stop, a reconnect would act on a session this call did
        // not start.
        if (S.Core.State != CoreState.Running || S.Core.StartedAt != session || _userStopped)
            return "Сохранено.";

        // CanReconnectNow supplies the reason text, which goes into both the log and the returned
        // message.
        if (!CanReconnectNow(out var cantWhy))
        {
            S.Log.App(LogLevel.Info, $"{what}: на ходу применить нельзя ({result.Message}), переподключиться сейчас тоже ({cantWhy}).");
            return $"Сохранено. Применится при следующем подключении: {cantWhy}.";
        }

        S.Log.App(LogLevel.Info, $"{what}: на ходу применить нельзя ({result.Message}) — переподключаюсь.");
        var ok = await ReconnectAsync();
        // ReconnectAsync's bool picks between the success text and the text pointing to the log.
        return ok ? "Применено через переподключение." : "Сохранено, но переподключиться не удалось — смотрите журнал.";
    }

    /// <summary>
    /// Делает набор маршрутов активным: сохраняет выбор, обновляет строку маршрутов, меню в трее
    /// и редактор и, если ядро работает на другом наборе, применяет его на ходу.
    /// </summary>
    private async Task ApplyRoutingAsync(string routingId)
    {
        // An unknown id is a silent no-op: nothing is saved or redrawn.
        var routing = S.Routings.FirstOrDefault(r => r.Id == routingId);
        if (routing == null) return;
        // Settings are written only when the active id really changes.
        if (S.Settings.ActiveRoutingId != routingId)
        {
            S.Settings.ActiveRoutingId = routingId;
            S.SaveSettings();
        }
        // Chosen from the tray or the route menu, the editor still shows the previous set.
        if (_editingRouting?.Id != routingId) RefreshRoutingEditor();
        RenderRouteRow();
        UpdateConnectionUi();

        // The running core is compared, not the old setting: after a delete the setting already
        // points at the new set while the core still runs the removed one. While connecting,
        // ReconcileLiveAsync picks the change up once the attempt ends.
        if (S.Core.State == CoreState.Running && S.Core.RunningRoutingId != routingId)
            ShowRoutingNotice(await ApplyLiveAsync($"Набор «{routing.Name}»"));
    }

    /// <summary>
    /// Проверить прямую связь с выбранным сервером — в обход VPN.
    /// </summary>
    private async void BtnProbe_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click handled so it does not bubble on to parent elements.
        e.Handled = true;
        // In joiner modes the direct probe is not used; RenderProbe shows the button as unused.
        if (EffectiveMode().UsesJoiner())
            return;

        var profile = S.ActiveProfile;
        // Without an active profile a notice is shown whose action switches to the Servers tab.
        if (profile is null)
        {
            ShowNotice("Сначала добавьте сервер.", "Откройте вкладку «Серверы» и вставьте ссылку.",
                "Открыть «Серверы»", () => { TabServers.IsChecked = true; }, "info", null, null);
            return;
        }

        // Cancelling the previous probe makes it return without touching the UI, so only the
        // latest click writes results and re-enables the button.
        _probeCts?.Cancel();
        _probeCts = new CancellationTokenSource();
        var token = _probeCts.Token;
        BtnProbe.IsEnabled = false;
        TxtProbe.Text = "проверяю связь напрямую…";
        TxtProbe.Visibility = Visibility.Visible;
        TxtProbe.SetResourceReference(TextBlock.ForegroundProperty, "B.TextFaint");
        TxtProbe.ToolTip = null;
        try
        {
            // The probe gets a 3000 ms limit, the configured tunnel adapter name and the
            // cancellation token.
            var probe = await ConnectivityTester.ProbeAsync(profile, S.Settings.TunName, 3000, token);
            // A newer click has taken over; its own run updates the UI.
            if (token.IsCancellationRequested)
                return;

            // The delay is stored on the profile itself, so RenderProbe and the server list
            // refreshed next both show it; the adapter name is kept for the tooltip and text.
            profile.DelayMs = probe.Ms;
            _probeAdapter = probe.Adapter;
            RenderProbe();
            RefreshServers();
            S.Log.App(LogLevel.Info, probe.Ok
                ? $"Прямая связь с {profile.Address}:{profile.Port} — {probe.Ms} мс" +
                  (probe.Adapter == null ? "." : " через «" + probe.Adapter + "».")
                : $"Прямой связи с {profile.Address}:{profile.Port} нет: адрес не отвечает " + "в обход VPN.");
        }
        finally
        {
            // A superseded probe leaves the button disabled, because the newer probe owns it and
            // re-enables it when it ends.
            if (!token.IsCancellationRequested)
                BtnProbe.IsEnabled = true;
        }
    }

    private void RenderProbe()
    {
        // Called before the XAML parts exist, when these controls are still null.
        if (BtnProbe == null || TxtProbe == null)
            return;

        if (EffectiveMode().UsesJoiner())
        {
            BtnProbe.Content = "не используется";
            BtnProbe.SetResourceReference(Control.ForegroundProperty, "B.TextFaint");
            TxtProbe.Text = "";
            TxtProbe.Visibility = Visibility.Collapsed;
            return;
        }

        var profile = S.ActiveProfile;
        // The tooltip names the adapter used for the last probe; with no adapter known it is
        // cleared.
        TxtProbe.ToolTip = _probeAdapter == null ? null : "Проверено через адаптер «" + _probeAdapter + "», минуя VPN.";

        var delay = profile?.DelayMs;
        // Arms are checked top to bottom: null and Untested stay faint, delays reaching the >= 100
        // arm get the warning brush, and smaller measured values fall through to B.Ok.
        var brushKey = delay switch
        {
            null or ConnectivityTester.Untested => "B.TextFaint",
            >= 100 => "B.Warn",
            ConnectivityTester.Timeout => "B.Alert",
            _ => "B.Ok",
        };

        // The text colour is set separately from the button colour: alert only for a timeout,
        // muted for everything else.
        TxtProbe.SetResourceReference(TextBlock.ForegroundProperty, delay == ConnectivityTester.Timeout ? "B.Alert" : "B.TextMuted");
        TxtProbe.Text = delay switch
        {
            null or ConnectivityTester.Untested => "",
            ConnectivityTester.Timeout => "прямой связи нет — адрес не отвечает без VPN",
            _ => _probeAdapter == null ? "" : $"напрямую: {delay} мс через «{_probeAdapter}»",
        };
        TxtProbe.Visibility = TxtProbe.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The button carries the short form: a dash, "нет ответа" or the delay in ms.
        BtnProbe.Content = delay switch
        {
            null or ConnectivityTester.Untested => "—",
            ConnectivityTester.Timeout => "нет ответа",
            _ => $"{delay} мс",
        };
        BtnProbe.SetResourceReference(Control.ForegroundProperty, brushKey);
    }

    private void ShowRoutingNotice(string text, string? undoLabel = null, Action? onUndo = null)
    {
        // Inline notice under the routing editor; it is updated first, while the popup notice
        // below depends on the text's prefix.
        if (TxtRoutingNotice != null)
        {
            TxtRoutingNotice.Text = text;
            TxtRoutingNotice.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Empty text with no undo only hides the inline notice and raises no popup.
        if (text.Length == 0 && onUndo == null)
            return;

        // Prefix of ApplyLiveAsync's success text; the popup offers a reconnect because already
        // open connections keep the old route.
        if (text.StartsWith("Применено. Действует", StringComparison.Ordinal))
        {
            // With an undo action, undo becomes the primary button and reconnect the secondary
            // one.
            if (onUndo != null)
            {
                ShowNotice("Применено. Действует для новых соединений.",
                    "Открытые вкладки и игры едут старым путём, пока не переоткроются.",
                    undoLabel ?? "Вернуть", onUndo, "ok",
                    "Переподключить", () => { _ = ReconnectAsync(); });
                return;
            }

            ShowNotice("Применено. Действует для новых соединений.",
                "Открытые вкладки и игры едут старым путём, пока не переоткроются.",
                "Переподключить", () => { _ = ReconnectAsync(); }, "ok", null, null);
            return;
        }

        // Prefix of ApplyLiveAsync's failure text; the full text, with the core's message, becomes
        // the body and the action opens the log tab.
        if (text.StartsWith("Ядро не приняло", StringComparison.Ordinal))
        {
            ShowNotice("Ядро не приняло изменение — работают прежние правила.", text,
                "Журнал", () => { TabLogs.IsChecked = true; }, "warn", null, null);
            return;
        }

        // Any other text with an undo, such as a plain "saved", gets an info notice with the undo
        // button, falling back to "Сохранено." when the text is empty.
        if (onUndo != null)
        {
            ShowNotice(text.Length > 0 ? text : "Сохранено.", null, undoLabel ?? "Вернуть", onUndo, "info", null, null);
            return;
        }

        ShowNotice(text, null, null, null, "info", null, null);
    }

    private void UpdateHeroStageMetrics()
    {
        if (Hero == null || Beam == null)
            return;

        // ActualWidth and ActualHeight are 0 before the first layout pass, so the requested Width
        // and Height are used then.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        // Compact layout applies when either side is small: below 980 wide or below 700 high.
        var compact = width < 980 || height < 700;

        if (HeroTopRow != null)
            HeroTopRow.Margin = compact ? new Thickness(20, 14, 20, 0) : new Thickness(24, 18, 24, 0);
        if (HeroCopyPanel != null)
            HeroCopyPanel.Margin = compact ? new Thickness(20, 8, 20, 0) : new Thickness(24, 10, 24, 0);
        if (HeroControlsPanel != null)
            HeroControlsPanel.Margin = compact ? new Thickness(20, 10, 20, 0) : new Thickness(24, 12, 24, 0);

        var reasonShown = StageReasonPanel != null && StageReasonPanel.Visibility == Visibility.Visible;
        // The beam gets a bottom margin only in the roomy layout with no home cards and no stage
        // reason panel shown.
        Beam.Margin = !compact && _shownHomeNoticeCount == 0 && !reasonShown
            ? new Thickness(0, 0, 0, 6)
            : new Thickness(0);

        if (compact)
        {
            // Compact sizes are fixed: 148/286 with at least one card shown, 168/312 with none.
            Beam.Height = _shownHomeNoticeCount >= 1 ? 148 : 168;
            Hero.MinHeight = _shownHomeNoticeCount >= 1 ? 286 : 312;
            return;
        }

        // Each pixel of height above 780 adds a quarter pixel; at 900 high with no cards, extra is
        // 30 and the beam becomes Clamp(238, 208, 244) = 238, while at 1000 high 263 is clamped to
        // 244.
        var extra = Math.Max(0, height - 780) * 0.25;
        Beam.Height = _shownHomeNoticeCount >= 2
            ? Math.Clamp(Math.Round(164 + extra), 164, 210)
            : _shownHomeNoticeCount == 1
                ? Math.Clamp(Math.Round(186 + extra), 186, 224)
                : Math.Clamp(Math.Round(208 + extra), 208, 244);
        // Minimum hero height drops as more cards take space: 362, 344 or 320 for zero, one or two
        // cards.
        Hero.MinHeight = _shownHomeNoticeCount >= 2 ? 320 : _shownHomeNoticeCount == 1 ? 344 : 362;
    }

    /// <summary>
    /// Карточки на главной: показываются не больше двух, остальные перечисляются строкой ниже.
    /// </summary>
    private void RefreshHomeNotices()
    {
        // The cards do not exist yet before the window content is loaded.
        if (CardInterference == null || CardAdmin == null || CardUpdate == null || CardCaptcha == null)
            return;

        // First run means no profiles and no subscriptions in a mode that needs a server; joiner
        // modes never count as first run.
        var firstRun = !S.Settings.Mode.UsesJoiner() && S.Profiles.Count == 0 && S.Subscriptions.Count == 0;
        // Pending automatic reconnect or rejoin attempts count as busy unless the user stopped the
        // connection.
        var busy = S.Core.State is CoreState.Running or CoreState.Connecting
                   || _connecting
                   || (!_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0));

        var captcha = _captchaUrl != null;
        // The admin card is held back while busy and on first run, where other messages take
        // precedence.
        var admin = S.Settings.Mode.UsesTun() && !Elevation.IsAdministrator && !busy && !firstRun;
        var interference = _interferenceCardWanted && S.Settings.WarnAboutInterference;
        var update = _updateBannerVisible && !_updateCardDismissed;
        // Analysis runs only when the migration is not dismissed and it is not a first run; null
        // means there is nothing to migrate.
        var migration = !S.Settings.V1MigrationDismissed && !firstRun ? V1Migration.Analyze(S, null) : null;
        var showMigration = CardMigration != null && migration != null;

        if (showMigration && TxtMigrationCardBody != null && migration != null)
            TxtMigrationCardBody.Text = $"В «{migration.ProfileName}» найдено: {migration.ShortSummary()}. " +
                                        "Перенесём аккуратно с резервной копией.";

        // Title and body are filled before visibility is decided, so the card is correct whenever
        // it appears.
        if (admin)
        {
            TxtCardAdminTitle.Text = "Для режима «" + ModeDisplayTitle(S.Settings.Mode) + "» нужны права администратора";
            TxtCardAdminBody.Text = S.Settings.Mode == RunMode.Tun
                ? "Луч перезапустится от имени администратора, Windows попросит подтверждение. «Обычный» работает без прав."
                : "«Списки» работают через виртуальный адаптер — Луч перезапустится от имени администратора.";
            // The "stay ordinary" button is offered only for RunMode.Tun, matching the body text
            // that mentions the ordinary mode.
            BtnCardAdminStayOrdinary.Visibility = S.Settings.Mode == RunMode.Tun ? Visibility.Visible : Visibility.Collapsed;
        }

        // List order is priority: the first two wanted cards are shown. With captcha, update and
        // migration wanted, captcha and update show and the overflow line reads "И ещё: перенос
        // настроек из версии 0.1.".
        var notices = new List<(Border Card, bool Wanted, string Label)>
        {
            (CardCaptcha, captcha, "проверка VK"),
            (CardAdmin, admin, "нужны права администратора"),
            (CardInterference, interference, "рядом работает программа обхода"),
            (CardUpdate, update, _pendingUpdate is { } pending ? "доступна версия " + pending.Version : "обновление файлов"),
        };
        // The migration card is optional in the layout, so it is added only when present.
        if (CardMigration != null)
            notices.Add((CardMigration, showMigration, "перенос настроек из версии 0.1"));

        var wanted = notices.Where(n => n.Wanted).ToList();
        var shown = new HashSet<Border>(wanted.Take(2).Select(n => n.Card));
        // This count drives the hero and beam sizing in UpdateHeroStageMetrics, called at the end.
        _shownHomeNoticeCount = shown.Count;

        foreach (var notice in notices)
            notice.Card.Visibility = shown.Contains(notice.Card) ? Visibility.Visible : Visibility.Collapsed;

        if (PanelNoticeOverflow != null && TxtNoticeOverflow != null)
        {
            if (wanted.Count > 2)
            {
                TxtNoticeOverflow.Text = "И ещё: " + string.Join(", ", wanted.Skip(2).Select(n => n.Label)) + ".";
                PanelNoticeOverflow.Visibility = Visibility.Visible;
            }
            else
            {
                PanelNoticeOverflow.Visibility = Visibility.Collapsed;
            }
        }

        // Connection details hide whenever any card is wanted, including cards pushed into the
        // overflow line.
        if (ExpConnDetails != null)
            ExpConnDetails.Visibility = wanted.Count >= 1 ? Visibility.Collapsed : Visibility.Visible;

        UpdateHeroStageMetrics();
    }

    private async void BtnMigrationOpen_Click(object sender, RoutedEventArgs e)
    {
        // The routing being edited is passed to the analysis only while the routing page is
        // visible.
        var editing = PageRouting.Visibility == Visibility.Visible ? _editingRouting : null;
        var plan = V1Migration.Analyze(S, editing);
        // Nothing left to migrate: refreshing hides the card and updates the rules view.
        if (plan == null)
        {
            RefreshHomeNotices();
            RefreshRules();
            return;
        }

        var dialog = new MigrationWindow(plan, this);
        // Modal; the result is read after the window closes.
        dialog.ShowDialog();

        // Dismiss is persisted, so the card stays hidden on later refreshes.
        if (dialog.Result == MigrationWindow.Decision.Dismiss)
        {
            S.Settings.V1MigrationDismissed = true;
            S.SaveSettings();
            RefreshHomeNotices();
            RefreshRules();
            return;
        }

        // Any other outcome, such as closing the dialog, leaves everything untouched.
        if (dialog.Result != MigrationWindow.Decision.Apply)
            return;

        var result = V1Migration.Apply(S, plan, dialog.SelectedOptions);
        // The user's choices changed nothing, so only the views are refreshed and no summary is
        // shown.
        if (!result.Changed)
        {
            RefreshHomeNotices();
            RefreshRules();
            return;
        }

        // The summary lists only non-zero counts and the .ru fix flag.
        var parts = new List<string>();
        if (result.AppsMoved > 0)
            parts.Add($"перенесено программ: {result.AppsMoved}");
        if (result.RuFixed)
            parts.Add("исправлен обход .ru");
        if (result.RulesMerged > 0)
            parts.Add($"объединено списков: {result.RulesMerged}");
        if (result.DuplicatesRemoved > 0)
            parts.Add($"убрано дублей: {result.DuplicatesRemoved}");
        if (result.RedundantRuRemoved > 0)
            parts.Add($"убрано лишних .ru: {result.RedundantRuRemoved}");

        var msg = "Перенос завершён (" + string.Join(", ", parts) + ").";
        // The backup path is appended to the log line only when one was produced.
        S.Log.App(LogLevel.Info, msg + (result.BackupPath.Length > 0 ? " Копия: " + result.BackupPath : ""));

        RefreshApps();
        RefreshRoutingEditor();
        RefreshHomeNotices();
        UpdateConnectionUi();
        // The summary is shown at once; with a running core it is replaced below by the summary
        // plus the live-apply result.
        ShowRoutingNotice(msg);

        if (S.Core.State == CoreState.Running)
        {
            var applied = await ApplyLiveAsync("Перенос настроек из версии 0.1");
            ShowRoutingNotice(msg + " " + applied);
        }
    }

    private void BtnMigrationDismiss_Click(object sender, RoutedEventArgs e)
    {
        S.Settings.V1MigrationDismissed = true;
        S.SaveSettings();
        RefreshHomeNotices();
        RefreshRules();
    }

    /// <summary>
    /// После пробуждения Windows проверить, отвечает ли туннель, и переподключиться, если нет.
    /// </summary>
    private async Task OnPowerResumeAsync()
    {
        // Only TUN sessions that the app is running on its own, not connecting and not stopped by
        // the user, are checked.
        if (_userStopped || _connecting || S.Core.State != CoreState.Running || !S.Core.RunningMode.UsesTun())
            return;

        try
        {
            // The check waits 4 seconds, then re-reads state, since the user or a reconnect may
            // have acted during the delay.
            await Task.Delay(4000);
            if (_userStopped || _connecting || S.Core.State != CoreState.Running)
                return;

            // A non-positive probe port means there is no endpoint to test, so the check is
            // skipped.
            var port = S.Core.ProbePort;
            if (port <= 0)
                return;

            // Probe with a 5000 ms limit; state is re-checked afterwards, since it can change
            // during the await.
            var check = await TunnelProbe.CheckAsync(port, 5000, CancellationToken.None);
            if (!check.Ok && !_userStopped && !_connecting && S.Core.State == CoreState.Running)
            {
                S.Log.App(LogLevel.Warning, "После пробуждения Windows туннель перестал отвечать — переподключаюсь.");
                await ReconnectAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and swallowed, so a failed check never triggers a
            // reconnect.
            S.Log.App(LogLevel.Debug, "Проверка после пробуждения: " + ex.Message);
        }
    }

    private void BtnCardAdminStayOrdinary_Click(object sender, RoutedEventArgs e)
    {
        // Only checks the ordinary-mode radio button; no mode or setting is changed here directly.
        ModeProxy.IsChecked = true;
    }

    private void BtnUpdateCardLater_Click(object sender, RoutedEventArgs e)
    {
        // "Later" hides the card for this session and, when a version is pending, persists it as
        // skipped.
        _updateCardDismissed = true;
        if (_pendingUpdate is { } pending)
        {
            S.Settings.SkippedVersion = pending.Version;
            S.SaveSettings();
        }
        RefreshHomeNotices();
    }

    /// <summary>Какой режим ядро считает своим. Практика «взять S.Settings.Mode прямо сейчас» врала
    /// в момент подключения — S.Settings.Mode уже новый, а ядро ещё на старом.</summary>
    private RunMode EffectiveMode()
    {
        // While connecting or running, the core's mode is reported rather than a setting that may
        // already have changed.
        if (_connecting || S.Core.State is CoreState.Running or CoreState.Connecting)
            return S.Core.RunningMode;
        return S.Settings.Mode;
    }

    /// <summary>
    /// Луч тихий ТОЛЬКО когда ничего не происходит — ни переподключения, ни повторного входа,
    /// ни подключения, и все стадии в покое.
    /// </summary>
    private bool IsBeamOff()
    {
        // Pending automatic attempts keep the beam active unless the user stopped the connection.
        if (_userStopped == false && (_reconnectAttempt > 0 || _rejoinAttempt > 0))
            return false;

        if (_connecting || S.Core.State is CoreState.Running or CoreState.Connecting)
            return false;

        // Pending and Need are the only stage statuses that count as quiet.
        return S.Stages.All.All(st => st.Status is StageStatus.Pending or StageStatus.Need);
    }

    /// <summary>
    /// Чем кнопка «Запустить» заблокирована прямо сейчас. Порядок — от самого общего: пока нет
    /// профиля, остальное уже неважно.
    /// </summary>
    private enum PreStartBlocker
    {
        None,
        /// <summary>Вопрос про обходчик уже поднят — запуск не поедет, пока не ответят.</summary>
        ZapretAsk,
        /// <summary>
        /// Non-joiner mode with no profiles and no subscriptions.
        /// </summary>
        FirstRun,
        NoServer,
        /// <summary>
        /// Joiner mode without a WhitelistLink.
        /// </summary>
        NoCallLink,
        /// <summary>
        /// OnlySelected with no enabled app; All returns true on an empty list, so an empty app
        /// list also counts.
        /// </summary>
        AppsEmpty,
        /// <summary>
        /// A TUN-using mode without administrator rights.
        /// </summary>
        NeedsAdmin,
    }

    private PreStartBlocker GetPreStartBlocker()
    {
        // После неудачного запуска этот барьер не отвечает на «что мешает запуску».
        if (S.Stages.FailedAt is not null)
            return PreStartBlocker.None;

        // Пока мы уже подключаемся, в очередь встать не нужно.
        if (_connecting || (!_userStopped && (_reconnectAttempt > 0 || _rejoinAttempt > 0)))
            return PreStartBlocker.None;
        // Занятое ядро, подключение или пауза — у любого из них свой собственный
        // главный текст и своя кнопка. Этот перечень отвечает только за запуск из покоя.
        if (S.Core.State is CoreState.Running or CoreState.Connecting or CoreState.Paused)
        {
            // Running, connecting and paused have their own main text and button, so no blocker is
            // reported.
            return PreStartBlocker.None;
        }

        // Checks below follow the enum order; the first matching blocker wins.
        var mode = S.Settings.Mode;
        // Ответ об обходчике важнее первого запуска: без профиля вопрос иначе
        // навсегда перекрывался бы подсказкой «добавьте сервер».
        if (_zapretPromptPending)
            return PreStartBlocker.ZapretAsk;

        if (!mode.UsesJoiner() && S.Profiles.Count == 0 && S.Subscriptions.Count == 0)
            return PreStartBlocker.FirstRun;
        if (!mode.UsesJoiner() && S.ActiveProfile is null)
            return PreStartBlocker.NoServer;
        if (mode.UsesJoiner() && S.WhitelistLink is null)
            return PreStartBlocker.NoCallLink;
        // All() over an empty Apps list is true, so OnlySelected with no apps at all blocks too.
        if (S.Settings.AppsMode == AppGateMode.OnlySelected &&
            S.Settings.Apps.All(a => !a.Enabled))
            return PreStartBlocker.AppsEmpty;
        if (mode.UsesTun() && !Elevation.IsAdministrator)
            return PreStartBlocker.NeedsAdmin;

        return PreStartBlocker.None;
    }

    private void UpdateStageUi()
    {
        // Re-entrancy guard: a call made while UpdateStageUiCore is running returns at once
        // instead of recursing.
        if (Beam == null || _inUpdateStageUi)
            return;

        _inUpdateStageUi = true;
        try
        {
            UpdateStageUiCore();
        }
        finally
        {
            // Cleared in finally so an exception in the core method does not leave stage updates
            // disabled.
            _inUpdateStageUi = false;
        }
    }
}
