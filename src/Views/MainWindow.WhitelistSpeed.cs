using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;

namespace LiteVpn.Views;

/// <summary>
/// Результат скоростного теста, обновления программы и режим «Списки»:
/// ссылка на звонок, капча и перезаход в комнату.
/// </summary>
public partial class MainWindow
{
    // ─── Внутренний скоростной тест ───────────────────────────────────────────

    private void ShowSpeed(string text)
    {
        TxtSpeedResult.Text = text;
        // Empty text collapses the block so it takes no space.
        TxtSpeedResult.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Format(SpeedResult r, bool running)
    {
        var down = r.DownMbps >= 0 ? $"{r.DownMbps:N1}" : "—";
        // Download is measured but upload is not yet, so upload is shown as in progress rather
        // than as a dash.
        if (running && r.DownMbps >= 0 && r.UpMbps < 0)
            return $"Тест скорости:  приём {down} Мбит/с · отдача измеряется…";

        var up = r.UpMbps >= 0 ? $"{r.UpMbps:N1}" : "—";
        var tail = running ? " …" : "";
        return $"Тест скорости:  приём {down} Мбит/с · отдача {up} Мбит/с{tail}";
    }

    // ─── Обновления программы ─────────────────────────────────────────────────

    /// <summary>
    /// Тихая проверка при запуске: сообщает в журнал, но новая версия
    /// сама не показывает окошек и ничего не скачивает.
    /// </summary>
    private async System.Threading.Tasks.Task CheckUpdatesQuietlyAsync()
    {
        if (!S.Settings.CheckUpdates) return;

        var r = await UpdateService.CheckAsync("https://updates.example/app/update.json", default);
        // A failed quiet check is only logged, and the Settings tab keeps whatever it showed
        // before.
        if (r.State == UpdateState.Failed)
        {
            S.Log.App(LogLevel.Info, "Проверка обновлений: " + r.Message);
            return;
        }
        // ShowUpdateResultAsync fills _repairFiles, so the file checks below must come after it.
        await ShowUpdateResultAsync(r);

        // Не хватающие файлы программы видно человеку, а иначе они ни где не
        // оказываются: пользователь узнаёт о них только когда что-то не работает.
        if (_repairFiles.Any(UpdateService.IsAbsent))
        {
            S.Log.App(LogLevel.Warning, "Не хватает файлов программы: " +
                Names(_repairFiles.Where(UpdateService.IsAbsent)) + " — вкладка «Настройки».");
        }
        else if (_repairFiles.Count > 0)
        {
            S.Log.App(LogLevel.Info, "Служебные файлы можно обновить: " + Names(_repairFiles) + ".");
        }

        if (r.State != UpdateState.Available || r.Info == null) return;
        // A version the user chose to skip is not logged again.
        if (r.Info.Version == S.Settings.SkippedVersion) return;

        // Молча: метка есть на вкладке «Настройки».
        S.Log.App(LogLevel.Info, $"Доступно обновление {r.Info.Version} — вкладка «Настройки».");
    }

    /// <summary>Ручная проверка: сообщения идут во вкладку «Настройки».</summary>
    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_updateBusy) return;

        BtnCheckUpdate.IsEnabled = false;
        TxtUpdateState.Text = "Проверяем…";
        TxtUpdateNotes.Visibility = Visibility.Collapsed;
        BtnInstallUpdate.Visibility = Visibility.Collapsed;
        try
        {
            // A manual check makes the update card eligible to show again even if it was
            // dismissed.
            _updateCardDismissed = false;
            var r = await UpdateService.CheckAsync("https://updates.example/app/update.json", default);
            await ShowUpdateResultAsync(r);
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    /// <summary>
    /// Выводит результат проверки.
    /// </summary>
    private async System.Threading.Tasks.Task ShowUpdateResultAsync(UpdateResult r)
    {
        TxtUpdateState.Text = r.Message;
        // The repair state is rebuilt on every result, so a stale file list from an earlier check
        // never survives.
        _pendingUpdate = r.State == UpdateState.Available ? r.Info : null;
        _repairInfo = null;
        _repairFiles = new System.Collections.Generic.List<UpdateAsset>();

        // Обновления программы нет — всё равно смотрим, не отсутствуют ли файлы:
        // без них возможность тихо отваливается, и пользователь об этом не знает.
        if (_pendingUpdate == null && r.Info != null)
        {
            // Files are checked only when there is no program update. Installing an update already
            // fetches missing files through MissingAssetsAsync. A failure here is only logged and
            // leaves the list empty.
            try
            {
                var missing = await UpdateService.MissingAssetsAsync(r.Info, false);
                if (missing.Count > 0) { _repairInfo = r.Info; _repairFiles = missing; }
            }
            catch (Exception ex) { S.Log.App(LogLevel.Warning, "Проверка файлов программы: " + ex.Message); }
        }

        ShowUpdateBadge();

        var pending = _pendingUpdate;
        if (pending != null)
        {
            TxtUpdateNotes.Text = "Что изменилось:" + Environment.NewLine + pending.NotesText;
            TxtUpdateNotes.Visibility = Visibility.Visible;
            BtnInstallUpdate.Visibility = Visibility.Visible;
            TxtInstallUpdateLabel.Text = "Установить " + pending.Version;
        }
        else if (_repairFiles.Count > 0)
        {
            // Integer division truncates toward zero, so files totalling 500 KB give 0 and are
            // shown as 1 MB. 3,500,000 bytes gives 3.
            var mb = Math.Max(1, _repairFiles.Sum(a => a.Size) / 1024 / 1024);
            TxtUpdateState.Text = _repairFiles.Any(UpdateService.IsAbsent)
                ? $"Не хватает файлов программы: {Names(_repairFiles)}. Без них часть возможностей не работает."
                : $"Служебные файлы можно обновить: {Names(_repairFiles)}.";
            TxtUpdateNotes.Visibility = Visibility.Collapsed;
            BtnInstallUpdate.Visibility = Visibility.Visible;
            TxtInstallUpdateLabel.Text = $"Скачать файлы ({mb} МБ)";
        }
        else
        {
            TxtUpdateNotes.Visibility = Visibility.Collapsed;
            BtnInstallUpdate.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Названия файлов для сообщений человеку.</summary>
    private static string Names(System.Collections.Generic.IEnumerable<UpdateAsset> assets)
        => string.Join(", ", assets.Select(a => a.Display));

    /// <summary>
    /// Показывает баннер в плитке, если есть что обновлять или докачивать, и помечает
    /// метку «Настройки». Если показывать нечего — прячет баннер.
    /// </summary>
    private void ShowUpdateBadge()
    {
        string? title = null, body = null;

        var pending = _pendingUpdate;
        if (pending != null && pending.Version != S.Settings.SkippedVersion)
        {
            title = "Доступна версия " + pending.Version;
            body  = "Сейчас установлена " + AppInfo.Version +
                    ". На время установки соединение прервётся и восстановится само.";
        }
        else if (_repairFiles.Any(UpdateService.IsAbsent))
        {
            title = "Не хватает файлов программы";
            body  = "Отсутствуют: " + Names(_repairFiles.Where(UpdateService.IsAbsent)) +
                    ". Скачайте их в настройках.";
        }

        // The navigation badge is set for any pending update, even the skipped version. The banner
        // text above skips that version.
        _hasPendingUpdateBadge = pending != null || _repairFiles.Any(UpdateService.IsAbsent);
        SyncNavUpdateBadges();
        if (title == null)
        {
            _updateBannerVisible = false;
            RefreshHomeNotices();
            return;
        }

        if (TxtUpdateCardTitle != null) TxtUpdateCardTitle.Text = title;
        if (TxtUpdateCardBody  != null) TxtUpdateCardBody.Text  = body ?? "";
        _updateBannerVisible = true;
        RefreshHomeNotices();
    }

    /// <summary>Метка «есть обновление» у вкладки «Настройки» — в полном и в узком меню.</summary>
    private void SyncNavUpdateBadges()
    {
        var shown = _hasPendingUpdateBadge ? Visibility.Visible : Visibility.Collapsed;
        if (NavUpdateBadge != null) NavUpdateBadge.Visibility = shown;
        if (NavUpdateDotCompact != null) NavUpdateDotCompact.Visibility = shown;
    }

    private void BtnUpdateBadge_Click(object sender, RoutedEventArgs e)
        => TabSettings.IsChecked = true;

    /// <summary>
    /// Кнопка «Установить версию…» и «Скачать файлы» на вкладке «Настройки».
    ///
    /// И обновление программы, и добор служебных файлов проходят через один путь:
    /// скачать всё, что нужно → остановить подключение → заменить файлы → перезапуск.
    /// </summary>
    private async void BtnInstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_updateBusy) return;

        // A program update takes priority over a file repair. Its install path also downloads the
        // missing files.
        if (_pendingUpdate is { } info)
            await RunUpdateAsync(info, withExe: true);
        else if (_repairInfo is { } repair)
            await RunUpdateAsync(repair, withExe: false);
    }

    /// <summary>
    /// Общий ход обновления. Если установка не дошла до перезапуска, а подключение
    /// было разорвано, оно восстанавливается.
    /// </summary>
    private async System.Threading.Tasks.Task RunUpdateAsync(UpdateInfo info, bool withExe)
    {
        _updateBusy = true;
        // Starting counts as running, so a connection that was still coming up is also restored
        // after the restart.
        var wasRunning = S.Core.State is CoreState.Running or CoreState.Starting;
        var disconnected = false;
        BtnInstallUpdate.IsEnabled = false;
        BtnCheckUpdate.IsEnabled = false;
        try
        {
            // Считаем заранее: человек должен знать, сколько это займёт.
            var needed = await UpdateService.MissingAssetsAsync(info, false);
            // Example: two files of 3 MB and 1 MB plus an 18 MB program gives 22 MB. Without
            // withExe only the files count.
            var total = needed.Sum(a => a.Size) + (withExe ? info.Size : 0L);
            var mbTotal = Math.Max(1, total / 1024 / 1024);

            var title = withExe ? $"Установить версию {info.Version}?"
                : (needed.Any(UpdateService.IsAbsent) ? "Скачать недостающие файлы?" : "Обновить служебные файлы?");
            var text = withExe
                ? "Серверы, подписки, наборы маршрутов и настройки останутся на месте — " +
                  "обновляется только сама программа.\n\n" +
                  (wasRunning ? "Подключение будет ненадолго разорвано и восстановлено после перезапуска.\n\n" : "") +
                  $"Будет скачано около {mbTotal} МБ."
                : $"{Names(needed)}\n\n" + (wasRunning ? "Подключение будет ненадолго разорвано.\n\n" : "") +
                  $"Будет скачано около {mbTotal} МБ.";

            if (!PromptWindow.ShowConfirm(this, title, text, withExe ? "Установить" : "Скачать", false))
                return;

            BarUpdate.Visibility = Visibility.Visible;
            BarUpdate.Value = 0;
            // Progress<int> captures the UI synchronization context when it is created here, so
            // the callbacks may set BarUpdate directly.
            var progress = new Progress<int>(p => BarUpdate.Value = p);

            var staged = new System.Collections.Generic.List<StagedFile>();
            if (needed.Count > 0)
            {
                TxtUpdateState.Text = "Скачиваем файлы…";
                var (downloaded, error) = await UpdateService.DownloadAssetsAsync(needed, progress);
                if (downloaded == null) { TxtUpdateState.Text = error; S.Log.App(LogLevel.Error, "Обновление: " + error); return; }
                staged.AddRange(downloaded);
            }
            if (withExe)
            {
                TxtUpdateState.Text = "Скачиваем программу…";
                // The same progress reporter is reused for the second download, so the bar is
                // reset to start again from zero.
                BarUpdate.Value = 0;
                var (file, message) = await UpdateService.DownloadAsync(info, progress);
                TxtUpdateState.Text = message;
                if (file == null) { S.Log.App(LogLevel.Error, "Обновление: " + message); return; }
                staged.Add(file);
            }

            // Nothing was downloaded, so nothing is installed and the connection is left alone.
            if (staged.Count == 0) { TxtUpdateState.Text = "Все файлы уже на месте."; return; }

            // The connection is dropped only after every download has succeeded, so a failed or
            // declined download never costs the user their connection.
            if (wasRunning)
            {
                TxtUpdateState.Text = "Останавливаем подключение…";
                await DisconnectAsync(restoreInterference: false);
                // From here on the finally block reconnects if the process does not exit. This
                // covers an install error, an exception, and the file-only path that returns
                // normally.
                disconnected = true;
            }

            var installError = UpdateService.InstallFiles(staged);
            if (installError != null) { TxtUpdateState.Text = installError; S.Log.App(LogLevel.Error, "Обновление: " + installError); return; }
            UpdateService.RemoveRetired(info);

            // На диске лежит снимок, сделанный до обновления: переснимаем его.
            GeoGuard.Invalidate();

            // The file-only path stays in the same process. Parts that read those files are
            // re-initialised here, and the finally block reconnects because disconnected is still
            // true.
            if (!withExe)
            {
                S.Log.App(LogLevel.Info, "Файлы программы дополнены: " + Names(needed) + ".");
                TxtUpdateState.Text = "Файлы на месте. Всё готово.";
                InitWhitelist();
                RenderGeoStatus();
                RunDiagnosticsIntoUi(withDnsCheck: false);
                // Passing a result with Info set and no pending update makes ShowUpdateResultAsync
                // re-run the missing-file check. That empties _repairFiles and hides the download
                // button.
                await ShowUpdateResultAsync(new UpdateResult(UpdateState.UpToDate, info,
                    $"Установлена последняя версия ({AppInfo.Version})."));
                ShowNotice("Служебные файлы программы обновлены.", null,
                    null, null, "ok");
                return;
            }

            S.Log.App(LogLevel.Info, $"Установлена версия {info.Version}, перезапуск.");
            // Flushed before the relaunch and Shutdown so this line reaches the log file.
            S.Log.Flush();
            // An elevated process relaunches through Elevation to keep its rights. Either way the
            // argument depends on whether a connection was running.
            if (Elevation.IsAdministrator)
                Elevation.RelaunchElevated(wasRunning ? "--relaunch-connect" : "--relaunch");
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    Arguments = wasRunning ? "--relaunch-connect" : "--relaunch",
                    UseShellExecute = true,
                    WorkingDirectory = Paths.AppDir,
                });

            // Cleared so the finally block does not reconnect in this process while it shuts down.
            // The relaunched instance gets the connect argument instead.
            disconnected = false;
            _reallyExit = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            TxtUpdateState.Text = "Не удалось установить обновление: " + ex.Message;
            S.Log.App(LogLevel.Error, "Обновление сорвалось: " + ex.Message);
        }
        finally
        {
            BarUpdate.Visibility = Visibility.Collapsed;
            BtnInstallUpdate.IsEnabled = true;
            BtnCheckUpdate.IsEnabled = true;
            _updateBusy = false;

            // Если установка не доехала — не оставляем человека без связи.
            if (disconnected)
            {
                try { await ConnectAsync(true); }
                catch (Exception ex) { S.Log.App(LogLevel.Error, "Не удалось восстановить подключение после обновления: " + ex.Message); }
                // RestoreInterferenceAsync runs only when the reconnect left the core not running,
                // including after a thrown error.
                if (S.Core.State != CoreState.Running) await RestoreInterferenceAsync();
            }
        }
    }

    // ─── Дополнительные файлы ─────────────────────────────────────────────────

    /// <summary>
    /// Находит дополнительный файл в манифесте, спрашивает разрешение и ставит.
    /// Возвращает true, когда файл на месте.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureOptionalFileAsync(string name, string what)
    {
        // This shares _updateBusy with the install flow, so two downloads never run at once. It
        // reports false while busy.
        if (_updateBusy) return false;

        var r = await UpdateService.CheckAsync("https://updates.example/app/update.json", default);
        // Any failed check leaves Info null, and that case is reported as no internet.
        if (r.Info == null)
        {
            ShowNotice($"Чтобы включить {what}, нужен интернет.",
                "Дополнительный файл скачивается с сервера обновлений.", null, null, "warn");
            return false;
        }

        var asset = UpdateService.FindAsset(r.Info, name);
        if (asset == null)
        {
            ShowNotice($"Сервер обновлений не предлагает файл для {what}.", null, null, null, "warn");
            return false;
        }
        // A file already in place returns true without a prompt or download.
        if (await UpdateService.IsInstalledAsync(asset)) return true;

        var mb = Math.Max(1, asset.Size / 1024 / 1024);
        if (!PromptWindow.ShowConfirm(this, "Скачать дополнительный компонент?",
            $"Для {what} нужен файл {asset.Display} ({mb} МБ).\n\nСкачать его сейчас?",
            $"Скачать ({mb} МБ)", false))
            return false;

        // The busy flag is set only after the user agrees, so declining needs no cleanup.
        _updateBusy = true;
        BarUpdate.Visibility = Visibility.Visible;
        BarUpdate.Value = 0;
        try
        {
            var progress = new Progress<int>(p => BarUpdate.Value = p);
            var (staged, err) = await UpdateService.DownloadAssetsAsync(new[] { asset }, progress);
            if (staged == null) { ShowNotice("Не удалось скачать файл.", err, null, null, "warn"); S.Log.App(LogLevel.Error, "Загрузка файла: " + err); return false; }
            var installError = UpdateService.InstallFiles(staged);
            if (installError != null) { ShowNotice("Не удалось установить файл.", installError, null, null, "warn"); S.Log.App(LogLevel.Error, "Загрузка файла: " + installError); return false; }

            S.Log.App(LogLevel.Info, $"Скачан файл {asset.Display} для {what}.");
            ShowNotice($"Компонент {asset.Display} установлен.", null, null, null, "ok");
            return true;
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось скачать файл.", ex.Message, null, null, "warn");
            return false;
        }
        finally
        {
            BarUpdate.Visibility = Visibility.Collapsed;
            _updateBusy = false;
        }
    }

    // ─── Режим «Списки» ───────────────────────────────────────────────────────

    private void InitWhitelist()
    {
        // Handlers are attached only once. InitWhitelist runs again after a file update, and
        // attaching twice would run each handler twice per event.
        if (!_whitelistWired)
        {
            _whitelistWired = true;
            _whitelistTimer.Tick += (_, _) => UpdateWhitelistUi();
            // Dispatcher.Invoke runs the handler on the UI thread and blocks the raising thread
            // until it finishes.
            S.Joiner.CaptchaRequired += url => Dispatcher.Invoke(() => ShowCaptcha(url));
            S.Joiner.CaptchaFinished += () => Dispatcher.Invoke(HideCaptcha);
            S.Joiner.Died += (failure, text) => Dispatcher.Invoke(() => OnJoinerDied(failure, text));
        }

        if (ChkWhitelistVideo != null)
            ChkWhitelistVideo.IsChecked = S.Settings.WhitelistVideoMode;
        UpdateWhitelistUi();
    }

    /// <summary>
    /// Карточка «Списков»: видна в этом режиме. Пока по ссылке уже входили, вместо поля —
    /// строка о том, сколько ссылка ещё живёт; «Заменить» снова открывает поле.
    /// </summary>
    private void UpdateWhitelistUi()
    {
        if (PanelWhitelist == null) return;
        var whitelist = S.Settings.Mode == RunMode.Whitelist;
        PanelWhitelist.Visibility = whitelist ? Visibility.Visible : Visibility.Collapsed;

        // WhitelistLinkSince is set on the first join with a link and cleared when a new one is
        // typed, so it marks a link that is in use.
        var live = whitelist && S.WhitelistLink != null && S.WhitelistLinkSince != null && !_whitelistReplacingLink;
        PanelWhitelistLive.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        PanelWhitelistInput.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        if (live)
        {
            var left = LinkLifetime - (DateTime.Now - S.WhitelistLinkSince!.Value);
            TxtWhitelistLiveSub.Text = left <= TimeSpan.Zero
                ? "Ссылка, скорее всего, уже истекла."
                : $"Ссылка действует ещё {ApproxDuration(left)} — это ориентир.";
        }

        // The countdown is redrawn by the timer only while it is on screen.
        if (live != _whitelistTimer.IsEnabled)
        {
            if (live) _whitelistTimer.Start(); else _whitelistTimer.Stop();
        }
    }

    private void ChkWhitelistVideo_Changed(object sender, RoutedEventArgs e)
    {
        if (_initialising) return;
        S.Settings.WhitelistVideoMode = ChkWhitelistVideo.IsChecked == true;
        S.SaveSettings();

        if (ChkWhitelistVideoSettings != null)
        {
            // The flag is raised while syncing the second checkbox, so handlers guarded by
            // _initialising ignore this programmatic change.
            _initialising = true;
            ChkWhitelistVideoSettings.IsChecked = S.Settings.WhitelistVideoMode;
            _initialising = false;
        }
    }

    private async void TxtWhitelistLink_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initialising) return;
        var raw = TxtWhitelistLink.Text;
        var text = raw.Trim();

        var before = S.WhitelistLink;
        // The raw text is parsed. The trimmed copy is used only to tell an empty field from
        // unrecognised text.
        var parsed = JoinerLink.Parse(raw, S.Settings.WhitelistPlatform);
        S.WhitelistLink = parsed;

        if (parsed == null)
        {
            // Новую ссылку уже начал вставлять — старую не упоминаем, чтобы не путать.
            S.WhitelistLinkSince = null;
            if (text.Length == 0)
            {
                TxtWhitelistHint.Text = S.Core.State == CoreState.Running
                    ? "Режим сменится, когда вставите ссылку."
                    : "WB Stream, VK или Dion. Ссылка живёт около двух часов и не сохраняется на диск.";
                TxtWhitelistHint.SetResourceReference(TextBlock.ForegroundProperty, "B.TextFaint");
                if (CardCallLink != null) CardCallLink.Tag = null;
            }
            else
            {
                TxtWhitelistHint.Text = "Здесь не видно ссылки. Скопируйте её целиком, без лишнего текста.";
                TxtWhitelistHint.SetResourceReference(TextBlock.ForegroundProperty, "B.Alert");
                if (CardCallLink != null) CardCallLink.Tag = "expired";
            }
            UpdateWhitelistUi();
            UpdateConnectionUi();
            return;
        }

        // Сравнение по значению: сама ссылка один раз нормализуется, а потом уже не
        // меняется, и сравнение по ссылке срабатывало бы на каждый ввод символа.
        var changed = !string.Equals(before?.Value, parsed.Value, StringComparison.Ordinal);
        if (changed)
        {
            S.WhitelistLinkSince = null;
            // A new link gets a full set of rejoin attempts.
            _rejoinAttempt = 0;
            _whitelistReplacingLink = false;

            // Ошибка шага канала относилась к старой ссылке — сбрасываем её.
            if (S.Stages.FailedAt == ConnectStage.Channel) S.Stages.Reset();
        }

        // The platform detected from the link is saved, so later parses start from it.
        if (parsed.Platform != S.Settings.WhitelistPlatform)
        {
            S.Settings.WhitelistPlatform = parsed.Platform;
            S.SaveSettings();
            RenderCallPlatform();
        }
        if (CardCallLink != null) CardCallLink.Tag = null;
        TxtWhitelistHint.Text = parsed.Warning ??
            "Определено: " + JoinerLink.DisplayName(parsed.Platform) +
            (parsed.Platform == WhitelistPlatform.Vk ? ". Может попросить капчу." : "");
        TxtWhitelistHint.SetResourceReference(TextBlock.ForegroundProperty,
            parsed.Warning == null ? "B.Ok" : "B.Warn");

        UpdateWhitelistUi();
        UpdateConnectionUi();

        // Ссылка сменилась во время включённого режима — старая к нему не подойдёт.
        if (changed && parsed.Warning == null &&
            S.Core.State == CoreState.Running && !_connecting && S.Settings.Mode == RunMode.Whitelist)
        {
            S.Log.App(LogLevel.Info, "Ссылка на звонок обновлена — переподключаюсь в режим «Списки».");
            await ReconnectAsync();
        }
    }

    // ─── Кнопки ссылки ────────────────────────────────────────────────────────

    /// <summary>Заменить ссылку: вставить новую из буфера.</summary>
    private void BtnWhitelistPaste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard calls can throw when another process holds the clipboard open, and the
            // catch below turns that into a notice.
            var t = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (string.IsNullOrWhiteSpace(t))
            {
                ShowNotice("Буфер обмена пуст.",
                    "Скопируйте ссылку на звонок WB Stream, VK или Dion.",
                    null, null, "info");
                TxtWhitelistLink?.Focus();
                return;
            }
            // Setting Text raises TextChanged, which parses and applies the link.
            TxtWhitelistLink.Text = t.Trim();
            TxtWhitelistLink.CaretIndex = TxtWhitelistLink.Text.Length;
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось прочитать буфер обмена.", ex.Message,
                null, null, "warn");
        }
    }

    /// <summary>Заменить ссылку: выделить поле и перевести фокус для вставки новой.</summary>
    private void BtnWhitelistReplace_Click(object sender, RoutedEventArgs e)
        => BeginReplaceWhitelistLink();

    private void BeginReplaceWhitelistLink()
    {
        _whitelistReplacingLink = true;
        UpdateWhitelistUi();
        if (TxtWhitelistLink != null)
        {
            TxtWhitelistLink.Focus();
            TxtWhitelistLink.SelectAll();
        }
    }

    // ─── Капча и падения комнаты ──────────────────────────────────────────────

    /// <summary>
    /// Сервис просит капчу: её проходит человек, поэтому окно программы поднимается
    /// и открывается страница проверки.
    /// </summary>
    private void ShowCaptcha(string url)
    {
        _captchaUrl = url;
        // The note is added only while the channel stage is running, so it never overwrites a
        // finished stage.
        if (S.Stages[ConnectStage.Channel].Status == StageStatus.Running)
            S.Stages.Note(ConnectStage.Channel, "VK просит пройти проверку «я не робот». Как только она пройдена, вход продолжится сам.");

        // Окно из трея поднимаем: человек должен видеть, чего от него ждут.
        if (!IsVisible && !App.IsTestMode) RestoreFromTray();

        OpenCaptcha();
        if (TxtCaptchaHint != null)
            TxtCaptchaHint.Text = _captcha?.CanClose == true
                ? "Пройдите её — окно закроется само, и подключение продолжится. На это есть пять минут."
                : "Пройдите её в браузере — подключение продолжится само. Вкладку потом можно закрыть.";

        RefreshHomeNotices();
        UpdateConnectionUi();
    }

    private void HideCaptcha()
    {
        _captchaUrl = null;
        _captcha?.Close();
        RefreshHomeNotices();
    }

    private void BtnCaptchaOpen_Click(object sender, RoutedEventArgs e) => OpenCaptcha();

    /// <summary>Окно встроенного браузера — одно на программу.</summary>
    private void OpenCaptcha()
    {
        if (_captchaUrl == null) return;
        // One captcha window is created and reused for every request.
        _captcha ??= new CaptchaWindow(S.Log);
        _captcha.Show(_captchaUrl);
    }

    /// <summary>
    /// Компонент звонка завершился: если пропал туннель и перезайти ещё можно —
    /// перезаходим с той же ссылкой, иначе отключаемся и просим новую ссылку.
    /// </summary>
    private async void OnJoinerDied(JoinerFailure failure, string text)
    {
        // A Died event after the core has already stopped is ignored.
        if (S.Core.State == CoreState.Stopped) return;
        // This runs before CanRejoin, so a session that lasted long enough gets the full set of
        // attempts again.
        ResetRejoinLadderIfSessionWorked();

        if (failure == JoinerFailure.TunnelLost && CanRejoin())
        {
            await RejoinAsync();
            return;
        }

        _userStopped = true;
        await DisconnectAsync();
        S.Stages.Ok(ConnectStage.Core, "ядро остановлено", -1);
        S.Stages.Fail(ConnectStage.Channel, "звонок завершился — ссылка устарела", -1);
        S.Stages.SkipAfter(ConnectStage.Channel);
        UpdateConnectionUi();
        ShowNotice(failure == JoinerFailure.TunnelLost
                ? "Звонок завершился, и перезайти не вышло."
                : text,
            "Создайте новый звонок и вставьте ссылку.",
            "Вставить ссылку", BeginReplaceWhitelistLink,
            "warn");
    }

    /// <summary>Если клиент продержался достаточно долго, следующий обрыв считаем новой историей.</summary>
    private void ResetRejoinLadderIfSessionWorked()
    {
        // Without a start time the attempt counter is kept.
        if (S.WhitelistStartedAt is { } startedAt &&
            DateTime.Now - startedAt >= RejoinLadderResetsAfter)
        {
            _rejoinAttempt = 0;
        }
    }

    /// <summary>
    /// Повторный вход в звонок по той же ссылке: пауза по лестнице RejoinDelaysSeconds, затем
    /// подключение — пока вход не удастся, попытки не кончатся или человек не остановит.
    /// </summary>
    private async Task RejoinAsync()
    {
        // A later rejoin or a stop cancels this one's countdown.
        _reconnectCts?.Cancel();
        _reconnectCts = new CancellationTokenSource();
        var token = _reconnectCts.Token;
        _retryMaxAttempts = RejoinDelaysSeconds.Length;

        // Ядро смотрит в порт звонка, которого больше нет: до нового входа снимаем обоих.
        _uptimeTimer.Stop();
        _probeTimer.Stop();
        await S.Core.StopAsync();
        await S.Joiner.StopAsync();
        UpdateStatsPolling();

        while (_rejoinAttempt < RejoinDelaysSeconds.Length)
        {
            // Read before the increment, so the first attempt waits RejoinDelaysSeconds[0].
            var delay = RejoinDelaysSeconds[_rejoinAttempt];
            _rejoinAttempt++;
            S.Log.App(LogLevel.Warning, $"Звонок оборвался. Вход по той же ссылке через {delay} с " +
                                        $"(попытка {_rejoinAttempt} из {RejoinDelaysSeconds.Length}).");
            for (var remaining = delay; remaining > 0 && !token.IsCancellationRequested && !_userStopped; remaining--)
            {
                _retryRemainingSec = remaining;
                UpdateConnectionUi();
                try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
                catch (TaskCanceledException) { }
            }
            _retryRemainingSec = 0;
            if (token.IsCancellationRequested || _userStopped) { UpdateConnectionUi(); return; }

            await ConnectAsync(auto: true);
            if (token.IsCancellationRequested || _userStopped) return;
            // The counter is what the hero shows as "попытка N из 3"; once in, the retry is over.
            if (S.Core.State == CoreState.Running)
            {
                _rejoinAttempt = 0;
                UpdateConnectionUi();
                return;
            }
        }

        _rejoinAttempt = 0;
        UpdateConnectionUi();
        ShowNotice("Подключение через звонок прервалось.", "Вставьте новую ссылку на звонок.",
            "Вставить ссылку", BeginReplaceWhitelistLink);
    }

    /// <summary>
    /// Перезайти можно, пока есть ссылка, попытки не исчерпаны и ссылка не протухла.
    /// </summary>
    private bool CanRejoin()
    {
        if (S.WhitelistLink == null) return false;
        // The number of attempts is bounded by the delay table. Three delays allow attempts 0, 1
        // and 2.
        if (_rejoinAttempt >= RejoinDelaysSeconds.Length) return false;
        // If the time the link was received is unknown, the link's age does not block a rejoin.
        return S.WhitelistLinkSince is { } since
            ? DateTime.Now - since < LinkLifetime
            : true; // время получения ссылки неизвестно — пробуем
    }
}
