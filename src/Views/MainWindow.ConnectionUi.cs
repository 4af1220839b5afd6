/*
 * Rebuilds the home screen's connection display from the core state, the stage tracker, the
 * settings and the retry counters, all in one pass. The state and stage checks pick a single
 * text-and-buttons branch. Shared code after the branches then colours the status and the dots,
 * rewrites the mode hint and resets the speed readouts. It ends by calling the other panel
 * updaters and the tray update, so one call refreshes everything that depends on the connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Microsoft.Win32;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The branches are checked in a fixed order: stopping, then starting, reconnecting, rejoining,
    /// running, a core failure, a channel failure, and finally the pre-start blockers. Because an
    /// earlier match wins, a start in progress hides any old failure, and a running core hides a
    /// stage marked as failed unless a running sub-branch handles it.
    /// </summary>
    void UpdateConnectionUi()
    {
        // While TxtStatus is still null the method returns before touching anything, so calls made
        // before the named elements exist do nothing.
        if (TxtStatus == null) return;

        var running = S.Core.State == CoreState.Running;
        var starting = S.Core.State == CoreState.Starting || _connecting;
        var stopping = S.Core.State == CoreState.Stopping;
        // Both retry flags read the saved mode rather than EffectiveMode. A nonzero reconnect
        // counter only counts in non-joiner modes, a nonzero rejoin counter only in joiner modes,
        // and neither counts once the user has stopped.
        var reconnecting = !_userStopped && _reconnectAttempt > 0 && !S.Settings.Mode.UsesJoiner();
        var rejoining = !_userStopped && _rejoinAttempt > 0 && S.Settings.Mode.UsesJoiner();
        var retrying = reconnecting || rejoining;   //краш ядра или обрыв звонка — попытка непрерывна

        var joiner = EffectiveMode().UsesJoiner();   //во время старта смена режима не прячет ход подключения
        // In joiner modes the profile is the core's active one, or one built from the whitelist
        // link and the joiner SOCKS port, or null if there is neither. In other modes a running
        // core's own profile wins over the selected one, so the text names what actually runs.
        var p = joiner
            ? (S.Core.ActiveProfile
               ?? (S.WhitelistLink is { } wl ? JoinerLink.AsProfile(wl, S.Joiner.SocksPort) : null))
            : (running ? (S.Core.ActiveProfile ?? S.ActiveProfile) : S.ActiveProfile);

        var blocker = GetPreStartBlocker();
        var observedFailure = S.Stages.FailedAt;   // где реально встал последний ЗАВЕРШЁННЫЙ подбор

        // Hero dimming is 0.0 when running cleanly and 0.36 when running with a failed stage. It
        // is 0.28 while starting or retrying, 0.36 after a failure while idle, and 0.55 when
        // plainly idle. For example, a running core whose Server stage failed gets 0.36.
        double dim = running ? (observedFailure is null ? 0.0 : 0.36)
                     : (starting || retrying) ? 0.28
                     : (S.Core.State == CoreState.Failed || observedFailure is not null) ? 0.36 : 0.55;
        SetHeroDim(dim);

        var bad = false;

        var mode = EffectiveMode();
        var modeLabel = mode switch
        {
            RunMode.Tun => "ПОЛНЫЙ РЕЖИМ",
            RunMode.Whitelist => "РЕЖИМ «СПИСКИ»",
            RunMode.SystemProxy => "ОБЫЧНЫЙ РЕЖИМ",
            _ => "ЛОКАЛЬНЫЙ ПОРТ",
        };
        // The upper-cased protocol is added only when a profile exists and the mode is not
        // joiner-based; otherwise the caption is just the mode label.
        var captionBase = p != null && !joiner ? modeLabel + " · " + p.DisplayProtocol.ToUpperInvariant() : modeLabel;

        if (stopping)
        {
            TxtHeroCaption.Text = modeLabel + " · ОСТАНОВКА";
            TxtStatus.Text = "Отключение…";
            TxtStatusSub.Text = "Останавливаем ядро и восстанавливаем сетевые настройки.";
            ConfigureHeroButtons("connecting", false, null, null, null);
        }
        else if (starting)
        {
            // не план заранее: показываем, что ПРОВЕРЯЕТСЯ прямо сейчас
            var stage = S.Stages.ActiveAt ?? (joiner ? ConnectStage.Channel : ConnectStage.Core);
            // With no stage marked active yet, the status falls back to Channel in joiner modes
            // and Core otherwise, so the first line shown matches the first stage of that mode.
            TxtHeroCaption.Text = captionBase + " · СТАРТ";
            TxtStatus.Text = stage switch
            {
                ConnectStage.Core    => "Запускаем ядро",
                ConnectStage.Channel => mode switch
                {
                    RunMode.Tun       => "Создаём адаптер",
                    RunMode.Whitelist => "Входим в звонок",
                    RunMode.Manual    => "Открываем порт",
                    _                 => "Включаем прокси",
                },
                ConnectStage.Server  => joiner ? "Ждём ответа" : "Проверяем сервер",
                ConnectStage.Windows => "Ждём Windows",
                _                    => "Подключение…",
            };
            // The captcha text appears only while _captchaUrl is set, and only during the Channel
            // stage of a joiner mode.
            TxtStatusSub.Text = joiner && stage == ConnectStage.Channel
                ? (_captchaUrl != null
                    ? "VK просит подтвердить, что вы не робот. Пройдите проверку — вход продолжится сам."
                    : "Входим в звонок — обычно до минуты; ядро запустится следом.")
                : "Луч проходит этапы по очереди. Наведите на столб — видно, что проверяется.";

            // Elapsed seconds are clamped at 0 in case the start time lies ahead of the clock. 125
            // s shows as "02:05", and minutes are not wrapped, so 3700 s shows as "61:40".
            var elapsed = Math.Max(0, (int)(DateTime.UtcNow - _connectAttemptStartedUtc).TotalSeconds);
            TxtHeroSession.Text = $"{elapsed / 60:00}:{elapsed % 60:00}";
            ConfigureHeroButtons("connecting", true, null, null, null);
        }
        else if (reconnecting)
        {
            TxtHeroCaption.Text   = "ПЕРЕПОДКЛЮЧЕНИЕ…";
            TxtStatus.Text    = "Ядро завершилось";
            // The countdown is floored at 1, so it never reads 0 or a negative number of seconds.
            // The attempt limit here comes from _retryMaxAttempts.
            TxtStatusSub.Text = $"Поднимаем снова через {Math.Max(1, _retryRemainingSec)} с — попытка {_reconnectAttempt} из {_retryMaxAttempts}.";
            TxtHeroSession.Text = "";
            ConfigureHeroButtons("connecting", true, null, null, ("Geo.Terminal", "Открыть журнал", HeroActionKind.GoLogs));
        }
        else if (rejoining)
        {
            TxtHeroCaption.Text   = "ПЕРЕПОДКЛЮЧЕНИЕ…";
            TxtStatus.Text    = "Звонок оборвался";
            // Rejoin attempts are capped by the number of entries in RejoinDelaysSeconds, not by
            // _retryMaxAttempts.
            TxtStatusSub.Text = $"Входим снова по той же ссылке через {Math.Max(1, _retryRemainingSec)} с — попытка {_rejoinAttempt} из {RejoinDelaysSeconds.Length}. Новая ссылка не нужна.";
            TxtHeroSession.Text = "";
            ConfigureHeroButtons("connecting", true, null, null, null);
        }
        else if (running)
        {
            // This is true when the mode is OnlySelected and no app is enabled, which includes an
            // empty list, because All returns true on an empty sequence.
            var appsListEmpty = S.Settings.AppsMode == AppGateMode.OnlySelected
                                && S.Settings.Apps.All(a => !a.Enabled);

            // Only the Server and Windows failures mark the state as bad. The later sub-branches
            // are informational and keep the normal colours.
            if (observedFailure == ConnectStage.Server)
            {
                bad = true;
                TxtHeroCaption.Text   = joiner ? "ПОДКЛЮЧЕНО · НЕТ ОТВЕТА ЧЕРЕЗ ЗВОНОК" : "ПОДКЛЮЧЕНО · СЕРВЕР НЕ ОТВЕЧАЕТ";
                TxtStatus.Text    = joiner ? "Нет ответа через звонок" : "Сервер не отвечает";
                TxtStatusSub.Text = joiner
                    ? "Звонок держится, но ответ через него не приходит. Туннель не разорван."
                    : _interference.Count > 0
                        ? "Туннель поднят, но ответ не приходит: рядом работает программа обхода и подменяет пакеты."
                        : "Туннель поднят, но ответ через него не приходит. Возможно, сервер перегружен или заблокирован.";
                // The action depends on the case: joiner modes get a reconnect. Other modes get
                // "stop interference" if any detected tool can be stopped, and otherwise a prompt
                // to check other servers.
                ConfigureHeroButtons("on", true, null, null,
                    joiner
                        ? ("Geo.Refresh", "Переподключить", HeroActionKind.Reconnect)
                        : _interference.Any(Interference.CanStop)
                            ? ("Geo.Stop", "Остановить помеху", HeroActionKind.ZapretStopOnly)
                            : ("Geo.Globe", "Проверить другие серверы", HeroActionKind.CheckOtherServers));
            }
            else if (observedFailure == ConnectStage.Windows)
            {
                // This reaches the amber colouring below even though the tunnel itself is up.
                bad = true;
                // туннель до сервера поднялся, выход В ИНТЕРНЕТ — нет
                TxtHeroCaption.Text   = "ПОДКЛЮЧЕНО · WINDOWS НЕ ВИДИТ ИНТЕРНЕТ";
                TxtStatus.Text    = "Windows не видит интернет";
                TxtStatusSub.Text = "Туннель работает, но Windows считает, что сети нет, — Яндекс.Диск и OneDrive могут остановиться.";
                ConfigureHeroButtons("on", true, null, null, ("Geo.Refresh", "Переподключить", HeroActionKind.Reconnect));
            }
            else if (appsListEmpty)
            {
                TxtHeroCaption.Text   = "ПОДКЛЮЧЕНО · СПИСОК ПРИЛОЖЕНИЙ ПУСТ";
                TxtStatus.Text    = "Подключено";
                TxtStatusSub.Text = "Но в режиме «Только выбранные» список пуст — через туннель ходит только сам Луч.";
                ConfigureHeroButtons("on", true, null, null, ("Geo.Plus", "Добавить программу", HeroActionKind.GoApps));
            }
            else if (S.Settings.Mode != S.Core.RunningMode && S.Settings.Mode == RunMode.Whitelist)
            {
                // КЛЮЧЕВОЕ: работает ОБЫЧНЫЙ. Пользователь выбрал «Списки» и ждёт звонок.
                // Не заявлять «списки», не говорить про скорость в бою — ничего этого не было.
                TxtHeroCaption.Text   = "ПОДКЛЮЧЕНО · РЕЖИМ «" + ModeDisplayTitle(S.Core.RunningMode).ToUpperInvariant() + "»";
                // The caption names S.Core.RunningMode, taken from the core, not the saved mode,
                // because the two differ in this branch.
                TxtStatus.Text    = "Подключено";
                TxtStatusSub.Text = "Режим сменится на «Списки», когда вставите ссылку на звонок в поле справа.";
                ConfigureHeroButtons("on", true, null, null, null);
            }
            else if (S.Stages[ConnectStage.Windows].Status == StageStatus.Think)
            {
                // A Windows stage still in Think is a wait and not a failure, so bad stays false
                // and no action button is offered.
                TxtHeroCaption.Text   = "ПОДКЛЮЧЕНО · ЖДЁМ WINDOWS";
                TxtStatus.Text    = "Подключено";
                TxtStatusSub.Text = "Туннель работает. Windows пока не подтвердила, что интернет есть, — обычно это до 10 секунд.";
                ConfigureHeroButtons("on", true, null, null, null);
            }
            else if (joiner)
            {
                // в вызове — про «готово к звонку» не говорим: звонок уже идёт
                var platformName = PlatformName(S.WhitelistLink?.Platform ?? S.Settings.WhitelistPlatform);
                TxtHeroCaption.Text   = "СПИСКИ · " + platformName.ToUpperInvariant();
                TxtStatus.Text        = "Подключено через звонок";
                // The link age counts from WhitelistLinkSince, or from WhitelistStartedAt when
                // that is missing. It is measured against DateTime.Now, so both values are treated
                // as local time.
                var since = S.WhitelistLinkSince ?? S.WhitelistStartedAt;
                if (since is DateTime sinceValue)
                {
                    var age  = DateTime.Now - sinceValue;
                    // A remaining time of zero or less switches to the "probably expired" text.
                    // Otherwise ApproxDuration formats what is left, e.g. LinkLifetime minus the
                    // elapsed time.
                    var left = LinkLifetime - age;
                    TxtStatusSub.Text = left <= TimeSpan.Zero
                        ? "Ссылка, скорее всего, уже истекла — если связь пропадёт, понадобится новая."
                        : $"Трафик идёт внутри звонка {platformName}. Ссылка действует ещё {ApproxDuration(left)} — это ориентир.";
                }
                else
                {
                    TxtStatusSub.Text = $"Трафик идёт внутри звонка {platformName}. Все четыре этапа пройдены.";
                }
                ConfigureHeroButtons("on", true, null, null, null);
            }
            else
            {
                TxtHeroCaption.Text = captionBase;
                TxtStatus.Text      = "Подключено";
                var name = CleanProfileName(p);
                var country = ServerCountry.Name(p?.CountryCode);
                // The country is appended only when it is non-empty and not already part of the
                // profile name, compared case-insensitively in the current culture, so a name that
                // already includes the country does not repeat it.
                var loc = country.Length > 0 && !name.Contains(country, StringComparison.CurrentCultureIgnoreCase)
                    ? name + ", " + country
                    : name;
                TxtStatusSub.Text = "Через " + loc + ". Все четыре этапа пройдены.";
                ConfigureHeroButtons("on", true, null, null, null);
            }
        }
        else if (observedFailure == ConnectStage.Core || S.Core.State == CoreState.Failed)
        {
            // This branch also catches CoreState.Failed without a recorded stage, so a core crash
            // outside a stage check still gets the core failure text.
            bad = true;
            TxtHeroCaption.Text = "ОБРЫВ НА ЭТАПЕ «ЯДРО»";
            TxtStatus.Text    = "Ядро не запустилось";
            // The subtitle checks whether the xray executable file still exists and uses that to
            // tell a missing binary apart from a launch error.
            TxtStatusSub.Text = File.Exists(Paths.XrayExe)
                ? "Не удалось запустить туннель — подробная причина записана во вкладке «Журнал»."
                : "Файл xray.exe не найден — возможно, его удалил антивирус. Добавьте папку Луча в исключения.";
            TxtHeroSession.Text = "";
            ConfigureHeroButtons(null, true, ("Geo.Refresh", "Попробовать снова", HeroActionKind.RetryConnect),
                                         null, ("Geo.Terminal", "Открыть журнал", HeroActionKind.GoLogs));
        }
        else if (observedFailure == ConnectStage.Channel)
        {
            bad = true;
            TxtHeroCaption.Text = "ОБРЫВ НА ЭТАПЕ «КАНАЛ»";
            // Wording and buttons here follow the saved mode via UsesJoiner, not EffectiveMode.
            TxtStatus.Text = S.Settings.Mode.UsesJoiner() ? "Ссылка на звонок устарела" : "Канал не поднялся";
            TxtStatusSub.Text = S.Settings.Mode.UsesJoiner()
                ? "Звонок завершился, и войти в него снова не вышло. Создайте новый звонок и вставьте ссылку."
                : "Не удалось поднять сетевой канал. Откройте «Журнал» — там указана причина.";
            TxtHeroSession.Text = "";
            // Joiner modes are offered a new call link plus a switch to full mode. Other modes get
            // retry and open-log actions.
            if (S.Settings.Mode.UsesJoiner())
                ConfigureHeroButtons(null, true, ("Geo.Link", "Вставить новую ссылку", HeroActionKind.CallNewLink),
                                     null, null, ("Перейти в «Полный»", HeroActionKind.ModeFull));
            else
                ConfigureHeroButtons(null, true, ("Geo.Refresh", "Попробовать снова", HeroActionKind.RetryConnect),
                                     null, ("Geo.Terminal", "Открыть журнал", HeroActionKind.GoLogs));
        }
        else
        {
            TxtHeroSession.Text = "";

            // The blocker is only consulted when idle with no recorded failure, so a pending
            // failure message takes priority over setup hints.
            switch (blocker)
            {
                case PreStartBlocker.FirstRun:
                    TxtHeroCaption.Text = "НЕТ СЕРВЕРОВ";
                    TxtStatus.Text    = "Добавьте сервер";
                    TxtStatusSub.Text = "Вставьте ссылку, которую вам дали, — подписку или один сервер.";
                    ConfigureHeroButtons(null, true, ("Geo.Plus", "Добавить ссылку", HeroActionKind.GoAddServer), null, null);
                    break;

                case PreStartBlocker.NoServer:
                    TxtHeroCaption.Text = modeLabel;
                    TxtStatus.Text    = "Сервер не выбран";
                    TxtStatusSub.Text = "Выберите сервер на странице «Серверы» или добавьте ссылку.";
                    ConfigureHeroButtons(null, true, ("Geo.Globe", "Открыть «Серверы»", HeroActionKind.GoServers), null, null);
                    break;

                case PreStartBlocker.NoCallLink:
                    TxtHeroCaption.Text = modeLabel;
                    TxtStatus.Text    = "Нужна ссылка на звонок";
                    TxtStatusSub.Text = "Вставьте ссылку на видеозвонок WB Stream, VK или Dion в поле справа.";
                    // The main button is passed false with a short reason string instead of an
                    // action, because connecting cannot proceed until a link is given.
                    ConfigureHeroButtons("off", false, null, "нет ссылки на звонок", null);
                    break;

                case PreStartBlocker.AppsEmpty:
                    TxtHeroCaption.Text = modeLabel;
                    TxtStatus.Text    = "Список приложений пуст";
                    TxtStatusSub.Text = "В режиме «Только выбранные» через VPN не пошла бы ни одна программа.";
                    ConfigureHeroButtons("off", false, null, "список пуст",
                        ("Geo.Grid", "Открыть «Приложения»", HeroActionKind.GoApps));
                    break;

                case PreStartBlocker.NeedsAdmin:
                    TxtHeroCaption.Text = modeLabel;
                    TxtStatus.Text    = "Нужны права администратора";
                    TxtStatusSub.Text = S.Settings.Mode.UsesJoiner()
                        ? "«Списки» тоже работают через виртуальный адаптер, а его создаёт только программа с правами."
                        : "«Полный» создаёт виртуальный адаптер — для этого Windows требует права администратора.";
                    // The secondary "go to ordinary mode" action is offered only in Tun mode;
                    // joiner modes get only the restart button.
                    ConfigureHeroButtons(null, true, ("Geo.Shield24", "Перезапустить", HeroActionKind.RestartAdmin),
                        null, S.Settings.Mode == RunMode.Tun
                            ? ("Geo.ArrowRight", "Перейти в «Обычный»", HeroActionKind.StayOrdinary) : null);
                    break;

                case PreStartBlocker.ZapretAsk:
                    // The tool name comes from the first detected tool that can be stopped, with a
                    // generic fallback when none qualifies.
                    var tool = _interference.FirstOrDefault(Interference.CanStop)?.Tool ?? "программа обхода";
                    TxtHeroCaption.Text = modeLabel;
                    TxtStatus.Text    = $"Рядом работает {tool}";
                    TxtStatusSub.Text = "Он правит тот же трафик, что и Луч, и туннель обычно ломается. Остановить его и подключиться?";
                    ConfigureHeroButtons(null, true,
                        ("Geo.Stop", "Остановить и подключиться", HeroActionKind.ZapretStopAndConnect),
                        null,
                        ("Geo.Power", "Подключиться так", HeroActionKind.ConnectAnyway),
                        ("Отмена", HeroActionKind.ZapretCancelPrompt));
                    break;

                default:
                    TxtHeroCaption.Text = captionBase;
                    TxtStatus.Text      = "Не подключено";
                    // The interference warning appears only when a tool was detected and the
                    // WarnAboutInterference setting is on.
                    TxtStatusSub.Text = _interference.Count > 0 && S.Settings.WarnAboutInterference
                        ? "Трафик идёт напрямую. Рядом работает программа обхода — её лучше остановить перед подключением."
                        : "Трафик идёт напрямую. Луч пройдёт четыре этапа — будет видно, где он остановится.";
                    ConfigureHeroButtons("off", true, null, null, null);
                    break;
            }
        }

        // The status text turns amber when bad and otherwise stays light.
        TxtStatus.Foreground = new SolidColorBrush(bad
            ? Color.FromRgb(0xF3, 0xA9, 0x3C)
            : Color.FromRgb(0xF6, 0xF3, 0xF4));

        var busy = running || starting || retrying;
        // The priority is bad (amber) over busy (accent) over idle (grey). A running, starting or
        // retrying state with no failure gets the accent colour.
        var dotColor = bad
            ? Color.FromRgb(0xF3, 0xA9, 0x3C)        // оборван, но сеть жива — янтарное предупреждение
            : busy
                ? Color.FromRgb(0xF3, 0x4B, 0x62)
                : Color.FromRgb(0x6B, 0x66, 0x6E);
        HeroDot.Fill = new SolidColorBrush(dotColor);
        if (HeroDotGlow != null)
        {
            if (bad || busy)
            {
                // The glow reuses the dot's RGB with alpha falling from 0x78 at the centre to 0x24
                // at 0.55 and to 0 at the edge, and a new brush is built on every call.
                HeroDotGlow.Fill = new RadialGradientBrush
                {
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0x78, dotColor.R, dotColor.G, dotColor.B), 0.0),
                        new GradientStop(Color.FromArgb(0x24, dotColor.R, dotColor.G, dotColor.B), 0.55),
                        new GradientStop(Color.FromArgb(0x00, dotColor.R, dotColor.G, dotColor.B), 1.0),
                    },
                };
                HeroDotGlow.Visibility = Visibility.Visible;
            }
            else HeroDotGlow.Visibility = Visibility.Collapsed;
        }

        // The nav dot binds to resource keys instead of fixed colours, so it follows whatever
        // brushes those keys hold at runtime.
        var navKey = bad ? "B.Alert" : (busy ? "B.Accent" : "B.TextFaint");
        NavDot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, navKey);

        // The suffix is added only for Tun and Whitelist, the two hints that mention administrator
        // rights.
        var notAdminSuffix = !Core.Elevation.IsAdministrator ? " — сейчас прав нет" : "";
        TxtModeHint.Text = S.Settings.Mode switch
        {
            RunMode.Tun         => "Весь трафик компьютера, включая игры. Нужны права администратора" + notAdminSuffix + ".",
            RunMode.Whitelist   => "Трафик внутри видеозвонка — сервер не нужен. Нужны ссылка на звонок и права администратора" + notAdminSuffix + ".",
            RunMode.Manual      => "Только локальный порт: в системе ничего не меняется, адрес нужно вписать вручную.",
            _                   => "Системный прокси: браузеры и программы, которые его уважают. Без прав администратора.",
        };

        UpdateAppsSummary();
        UpdateStageUi();

        // The note is shown exactly when stats are turned off, matching the reset of the speed
        // readouts below.
        if (PanelStatsDisabledNote != null)
            PanelStatsDisabledNote.Visibility = S.Settings.EnableStats ? Visibility.Collapsed : Visibility.Visible;

        // Without a running core, a positive API port and enabled stats, both speed readouts are
        // blanked and _lastSample is cleared, so the next sample does not compute a rate against a
        // stale reading.
        if (!running || S.Core.ApiPort <= 0 || !S.Settings.EnableStats)
        {
            SetSpeedMetric(TxtDownVal, TxtDownUnit, null);
            SetSpeedMetric(TxtUpVal, TxtUpUnit, null);
            _lastSample = null;
        }

        RenderServerRow();

        UpdateWhitelistUi();
        UpdateInterferenceUi();
        RefreshHomeNotices();
        // кнопку не глушим совсем, пока идёт замер: иначе его нечем остановить
        if (BtnSpeed != null)
            BtnSpeed.IsEnabled = (running && S.Settings.EnableStats) || _speedCts != null;
        // The tray gets the same running, starting and retrying flags and the same profile chosen
        // above, so it matches the hero panel.
        UpdateTrayState(running, starting, retrying, p);
    }
}
