/*
 * Handles the main window's settings page. It validates and saves text fields, keeps related
 * controls in step, refreshes the geosite/geoip list files, and manages autostart, theme, app
 * restart, per-subscription proxy ticks, diagnostics and the speed test. Most handlers return
 * early while _initialising is set, and several set that flag for a moment so that changing a
 * control from code does not re-enter its own handler. A successful change writes to S.Settings,
 * calls S.SaveSettings and then refreshes the dependent UI. The geo update downloads into a
 * temporary folder and trims the lists to the categories in use before it replaces the installed
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;

namespace LiteVpn.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Matches the box by reference identity against the known fields, validates its trimmed
        /// text and stores it in S.Settings. Invalid input resets the box to the stored value and
        /// shows a warning, and nothing is saved. A box that matches no branch leaves error null
        /// and changed false, so the method returns without saving.
        /// </summary>
        private void CommitText(TextBox box)
        {
            // Commits that fire while controls are being filled from code are ignored, so loading
            // values never writes them back.
            if (_initialising) return;
            var s = S.Settings;
            var text = box.Text.Trim();
            string? error = null;
            var changed = false;

            if (ReferenceEquals(box, TxtPort))
            {
                // The bounds are exclusive, so 1024 and 65535 both fail and the accepted range is
                // 1025–65534, as the message states. For example, "8080" passes, and "1024"
                // restores the previous port.
                if (int.TryParse(text, out var p) && p > 1024 && p < 65535)
                {
                    // changed is computed before the assignment, so re-entering the same value
                    // causes no save, no diagnostics run and no reconnect prompt.
                    changed = s.LocalPort != p;
                    s.LocalPort = p;
                }
                else
                {
                    error = "Порт должен быть числом от 1025 до 65534.";
                    // Restoring the text keeps the box showing the value that is still in effect.
                    box.Text = s.LocalPort.ToString();
                }
            }
            else if (ReferenceEquals(box, TxtMuxConcurrency))
            {
                // Both bounds are inclusive here: 1 and 128 are accepted, while 0 and 129 are
                // rejected.
                if (int.TryParse(text, out var m) && m >= 1 && m <= 128)
                {
                    changed = s.MuxConcurrency != m;
                    s.MuxConcurrency = m;
                }
                else
                {
                    error = "Соединений в одном — число от 1 до 128.";
                    box.Text = s.MuxConcurrency.ToString();
                }
            }
            else if (ReferenceEquals(box, TxtTunMtu))
            {
                // Both bounds are inclusive: 576 and 65535 are accepted, and 575 is rejected.
                if (int.TryParse(text, out var m) && m >= 576 && m <= 65535)
                {
                    changed = s.TunMtu != m;
                    s.TunMtu = m;
                }
                else
                {
                    error = "MTU — число от 576 до 65535; обычное значение 9000.";
                    box.Text = s.TunMtu.ToString();
                }
            }
            else if (ReferenceEquals(box, TxtTunName))
            {
                // The name must not be empty and must contain no character from
                // Path.GetInvalidFileNameChars, such as a slash.
                if (text.Length > 0 && text.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    changed = s.TunName != text;
                    s.TunName = text;
                }
                else
                {
                    error = "Имя адаптера не может быть пустым или содержать служебные символы.";
                    box.Text = s.TunName;
                }
            }
            else if (ReferenceEquals(box, TxtWhitelistName))
            {
                // Only emptiness is checked. Any non-empty text is stored as typed.
                if (text.Length > 0)
                {
                    changed = s.WhitelistName != text;
                    s.WhitelistName = text;
                }
                else
                {
                    error = "Имя в звонке не может быть пустым.";
                    box.Text = s.WhitelistName;
                }
            }
            else if (ReferenceEquals(box, TxtDirectDns))
            {
                // Only emptiness is checked here. The address format is not validated at this
                // point.
                if (text.Length > 0)
                {
                    changed = s.DirectDns != text;
                    s.DirectDns = text;
                }
                else
                {
                    error = "Укажите DNS для российских сайтов, например 77.88.8.8.";
                    box.Text = s.DirectDns;
                }
            }
            else if (ReferenceEquals(box, TxtRemoteDns))
            {
                // As with the direct DNS field, any non-empty text is accepted unchanged.
                if (text.Length > 0)
                {
                    changed = s.RemoteDns != text;
                    s.RemoteDns = text;
                }
                else
                {
                    error = "Укажите DNS для остального: IP или адрес DNS-over-HTTPS.";
                    box.Text = s.RemoteDns;
                }
            }
            else if (ReferenceEquals(box, TxtBootstrapDns))
            {
                // The bootstrap DNS value is required to be non-empty, and nothing more is checked
                // here.
                if (text.Length > 0)
                {
                    changed = s.BootstrapDns != text;
                    s.BootstrapDns = text;
                }
                else
                {
                    error = "Укажите обычный IP-адрес DNS для начального разрешения.";
                    box.Text = s.BootstrapDns;
                }
            }
            else if (ReferenceEquals(box, TxtGeoSourceUrl))
            {
                // The text needs an https scheme (case-insensitive) and a literal {0}.
                // BtnGeoUpdate_Click fills that placeholder with "geosite" or "geoip" through
                // string.Format.
                if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && text.Contains("{0}", StringComparison.Ordinal))
                {
                    changed = s.GeoSourceUrl != text;
                    s.GeoSourceUrl = text;
                }
                else
                {
                    error = "Укажите адрес https://… с подстановкой {0} для имени файла (geosite / geoip).";
                    box.Text = s.GeoSourceUrl;
                }
            }

            // An error means the setting was not stored, so the method stops before saving or
            // reacting.
            if (error != null)
            {
                ShowNotice(error, null, null, null, "warn", null);
                return;
            }
            if (!changed) return;

            S.SaveSettings();
            // Only a port change reruns diagnostics, because Diagnostics.Run takes the settings as
            // its input.
            if (ReferenceEquals(box, TxtPort)) RunDiagnosticsIntoUi();
            AfterSettingChanged(box);
        }

        /// <summary>Реакция на изменение переключателя/поля — где нужно, предложить переподключение.</summary>
        private void AfterSettingChanged(FrameworkElement what)
        {
            if (ReferenceEquals(what, ChkSoftwareRender)) UpdateRenderMeta();
            if (ReferenceEquals(what, ChkStats)) UpdateConnectionUi();
            if (ReferenceEquals(what, CmbLogRetention))
            {
                // Cleanup failures are swallowed, so changing log retention never breaks the
                // settings flow.
                try { S.Log.Cleanup(S.Settings.LogRetentionDays); } catch { }
            }

            // Список на главной и переключатель в «Настройках» — одно значение, держим в согласии.
            if (ReferenceEquals(what, ChkWhitelistVideoSettings) && ChkWhitelistVideo != null)
            {
                // The previous flag value is saved and restored instead of being cleared, so a
                // call made during initialisation keeps the flag set.
                var was = _initialising;
                _initialising = true;
                ChkWhitelistVideo.IsChecked = S.Settings.WhitelistVideoMode;
                _initialising = was;
            }

            // A Tag of "reconnect" marks controls whose value is read only at core start. The
            // prompt appears only while the core is running, and the setting is saved either way.
            if (what?.Tag is string tag && tag == "reconnect" && S.Core.State == CoreState.Running)
            {
                ShowNotice("Сохранено. Применится при следующем подключении.",
                    "Ядро читает этот параметр при запуске.", "Переподключить",
                    () => _ = ReconnectAsync(), "info", null);
            }
        }

        // MARK: База сайтов

        /// <summary>Строка под кнопкой в «Трафике»: когда списки обновлялись и есть ли файлы вообще.</summary>
        private void RenderGeoStatus()
        {
            // If either status element is absent, there is nothing to render.
            if (TxtGeoLastUpdate == null || DotGeoStatus == null) return;

            var dir = Paths.AssetsDir;
            // Both files must exist for the status to be OK. A single missing file shows the
            // warning dot and the "not found" hint.
            var hasFiles = File.Exists(Path.Combine(dir, "geosite.dat"))
                           && File.Exists(Path.Combine(dir, "geoip.dat"));
            DotGeoStatus.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, hasFiles ? "B.Ok" : "B.Warn");

            if (!hasFiles)
            {
                TxtGeoLastUpdate.Text = "Файлы списков не найдены — нажмите «Обновить сейчас»";
                return;
            }

            // A recorded update time comes from a successful update in BtnGeoUpdate_Click. Without
            // one, the write time of geosite.dat is shown as an install date.
            if (S.Settings.GeoLastUpdate is { } when)
                TxtGeoLastUpdate.Text = $"Обновлены {when:dd.MM HH:mm}";
            else
            {
                var date = File.GetLastWriteTime(Path.Combine(dir, "geosite.dat"));
                TxtGeoLastUpdate.Text = $"Установлены · от {date:dd.MM.yyyy}";
            }
        }

        private async void BtnGeoUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The busy flag blocks overlapping updates, whether they come from the button or from
            // the diagnostics "geo" action.
            if (_geoUpdateBusy) return;

            // Адрес берём из поля, даже если фокус ещё не покинул его (Tab в фокусе не теряется).
            if (TxtGeoSourceUrl != null) CommitText(TxtGeoSourceUrl);

            // The stored value is checked again because it, not the box text, is used below. If
            // CommitText rejected the box text, the older stored template is what gets checked
            // here.
            var template = S.Settings.GeoSourceUrl;
            if (!template.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                !template.Contains("{0}", StringComparison.Ordinal))
            {
                ShowNotice("Некорректный адрес источника списков.",
                    "Адрес должен начинаться с https:// и содержать {0}.", null, null, "warn", null);
                return;
            }

            _geoUpdateBusy = true;
            if (BtnGeoUpdate != null) BtnGeoUpdate.IsEnabled = false;
            if (TxtGeoUpdateLabel != null) TxtGeoUpdateLabel.Text = "Обновляем…";
            if (TxtGeoLastUpdate != null) TxtGeoLastUpdate.Text = "Скачиваем и проверяем списки…";

            // Downloads and trimmed output go to this scratch folder, which the finally block
            // deletes on every path.
            var tempDir = Path.Combine(Paths.DataDir, "geo-update");
            try
            {
                Directory.CreateDirectory(tempDir);
                Directory.CreateDirectory(Paths.AssetsDir);

                // The tunnel is tried only when the core is running with a positive port.
                // Otherwise null forces a direct download.
                var proxyPort = (S.Core.State == CoreState.Running && S.Core.LocalPort > 0)
                    ? S.Core.LocalPort : (int?)null;

                var siteRaw = Path.Combine(tempDir, "geosite.raw.dat");
                var ipRaw = Path.Combine(tempDir, "geoip.raw.dat");
                var siteTrim = Path.Combine(tempDir, "geosite.dat");
                var ipTrim = Path.Combine(tempDir, "geoip.dat");

                // For a template ending in "/{0}.dat", this requests "/geosite.dat" and then
                // "/geoip.dat". A failure of the first download skips the second.
                await DownloadGeoFileAsync(string.Format(template, "geosite"), siteRaw, proxyPort);
                await DownloadGeoFileAsync(string.Format(template, "geoip"), ipRaw, proxyPort);

                // Parsing and trimming run on a thread-pool thread, so the window stays
                // responsive.
                await Task.Run(() =>
                {
                    // The kept set starts from GeoTokens' built-in categories and adds those
                    // referenced by routing profiles. The case-insensitive sets merge names that
                    // differ only in case.
                    var allSiteCats = GeoTokens.SiteCategories();
                    var allIpCats = GeoTokens.IpCategories();

                    var siteCats = new HashSet<string>(allSiteCats, StringComparer.OrdinalIgnoreCase);
                    var ipCats = new HashSet<string>(allIpCats, StringComparer.OrdinalIgnoreCase);

                    foreach (var prof in S.Routings)
                        foreach (var token in GeoTokens.TokensOf(prof))
                        {
                            // The "@" suffix is dropped: "geosite:example@attr" keeps "example";
                            // so is a leading "!", as in GeoGuard: "geoip:!myip" keeps "myip".
                            if (token.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
                                siteCats.Add(token["geosite:".Length..].Split('@')[0].Trim().TrimStart('!'));
                            else if (token.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                                ipCats.Add(token["geoip:".Length..].Split('@')[0].Trim().TrimStart('!'));
                        }

                    // Each raw file is trimmed into the file the update will install, keeping only
                    // the collected categories.
                    GeoDat.Trim(siteRaw, siteTrim, siteCats);
                    GeoDat.Trim(ipRaw, ipTrim, ipCats);

                    // An empty trimmed file throws here, before any copy. The installed lists
                    // therefore stay untouched and the catch block reports the failure.
                    if (GeoDat.Categories(siteTrim).Count == 0 ||
                        GeoDat.Categories(ipTrim).Count == 0)
                        throw new InvalidDataException("Скачанные файлы не содержат нужных категорий geosite/geoip.");
                });

                var siteDest = Path.Combine(Paths.AssetsDir, "geosite.dat");
                var ipDest = Path.Combine(Paths.AssetsDir, "geoip.dat");
                // Files are replaced only after both have passed the check. geosite.dat is copied
                // first, so a failure of the second copy leaves the two files from different
                // updates.
                File.Copy(siteTrim, siteDest, overwrite: true);
                File.Copy(ipTrim, ipDest, overwrite: true);

                GeoGuard.Invalidate();
                // Local time is stored, and RenderGeoStatus formats it as day.month hours:minutes.
                S.Settings.GeoLastUpdate = DateTime.Now;
                S.SaveSettings();
                S.Log.App(LogLevel.Info, "Списки сайтов geosite.dat и geoip.dat обновлены.");

                RenderGeoStatus();
                RunDiagnosticsIntoUi();
                // The reconnect label and hint are given only while the core is running. Otherwise
                // the notice has no button label.
                ShowNotice("Списки сайтов geosite.dat и geoip.dat обновлены.",
                    S.Core.State == CoreState.Running
                        ? "Ядро подхватит обновлённые списки после переподключения."
                        : null,
                    S.Core.State == CoreState.Running ? "Переподключить" : null,
                    () => _ = ReconnectAsync(), "ok");
            }
            catch (Exception ex)
            {
                // Download, HTTP status, trim and copy failures all end here with the exception
                // message logged and shown.
                S.Log.App(LogLevel.Warning, "Обновление списков geosite/geoip не удалось: " + ex.Message);
                RenderGeoStatus();
                ShowNotice("Не удалось обновить списки сайтов.", ex.Message, null, null, "warn", null);
            }
            finally
            {
                // Failures while deleting the scratch folder are ignored. The busy flag and the
                // button are restored even after an error.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                _geoUpdateBusy = false;
                if (BtnGeoUpdate != null) BtnGeoUpdate.IsEnabled = true;
                if (TxtGeoUpdateLabel != null) TxtGeoUpdateLabel.Text = "Обновить сейчас";
            }
        }

        /// <summary>
        /// Tries the tunnel first and falls back to a direct download after any exception.
        /// File.Create truncates the file, so a partial file from the failed attempt is
        /// overwritten.
        /// </summary>
        private static async Task DownloadGeoFileAsync(string url, string destPath, int? proxyPort)
        {
            // Сначала через туннель, если он поднят.
            if (proxyPort is { } port && port > 0)
            {
                try { await DownloadOnceAsync(url, destPath, proxyPort); return; }
                catch
                {
                    // Через туннель не вышло — пробуем напрямую.
                }
            }
            await DownloadOnceAsync(url, destPath, null);
        }

        /// <summary>
        /// Uses a new handler and client for each attempt. When a port is given, the request goes
        /// through a SOCKS5 proxy on the loopback address at that port.
        /// </summary>
        private static async Task DownloadOnceAsync(string url, string destPath, int? proxyPort)
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            if (proxyPort is { } port && port > 0)
            {
                handler.Proxy = new System.Net.WebProxy($"socks5://127.0.0.1:{port}");
                handler.UseProxy = true;
            }
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(45)
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Luch/" + AppInfo.Version);
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A non-success status throws, which triggers the direct fallback or the caller's
            // catch.
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(destPath);
            await resp.Content.CopyToAsync(fs).ConfigureAwait(false);
        }

        // MARK: Автозапуск

        private void ChkAutostart_Changed(object sender, RoutedEventArgs e)
        {
            // Setting the checkbox from code during initialisation, or before the chip exists,
            // must not change autostart.
            if (_initialising || ChipAutostart == null) return;
            var wanted = ChkAutostart.IsChecked == true;
            // When Set reports failure, the checkbox is put back to the real state under
            // _initialising, so this handler is not re-entered.
            if (!Autostart.Set(wanted))
            {
                ShowNotice("Не удалось изменить автозапуск.", null, null, null, "warn", null);
                var was = _initialising;
                _initialising = true;
                ChkAutostart.IsChecked = Autostart.IsEnabled();
                _initialising = was;
            }
            // The setting is read back from Autostart.IsEnabled rather than taken from wanted, so
            // it matches the actual state even after a failed Set.
            S.Settings.Autostart = Autostart.IsEnabled();
            S.SaveSettings();
            ShowAutostartBadge();
        }

        private void ShowAutostartBadge()
        {
            // The chip is hidden when autostart is off, and so is the elevate button.
            if (ChipAutostart == null) return;
            var on = Autostart.IsEnabled();
            ChipAutostart.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on)
            {
                if (BtnAutostartElevate != null) BtnAutostartElevate.Visibility = Visibility.Collapsed;
                return;
            }

            // A weak badge switches to the warning brushes. The elevate button appears only when
            // the badge is weak and the process is not running as administrator.
            var weak = Autostart.BadgeIsWeak();
            TxtAutostartBadge.Text = Autostart.Badge();
            TxtAutostartBadge.SetResourceReference(Control.ForegroundProperty, weak ? "B.Warn" : "B.TextMuted");
            ChipAutostart.SetResourceReference(Control.BackgroundProperty, weak ? "B.WarnSoft" : "B.Field");
            ChipAutostart.SetResourceReference(Control.BorderBrushProperty, weak ? "B.Warn" : "B.Border");
            ChipAutostart.ToolTip = "Автозапуск " + Autostart.Describe() + ".";
            if (BtnAutostartElevate != null)
                BtnAutostartElevate.Visibility = weak && !Elevation.IsAdministrator ? Visibility.Visible : Visibility.Collapsed;
        }

        // MARK: Тема

        private void CmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made during initialisation and selections of the theme already
            // stored, which avoids a redundant save and re-apply.
            if (_initialising || CmbTheme.SelectedItem is not ThemeChoice item) return;
            if (S.Settings.Theme == item.Theme) return;
            S.Settings.Theme = item.Theme;
            S.SaveSettings();
            Theme.Apply(item.Theme);
            UpdateThemeIcon();
        }

        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            // The toggle uses the theme currently applied, not the stored setting, so the button
            // always flips what the user sees.
            var wanted = Theme.IsDark ? AppTheme.Light : AppTheme.Dark;
            if (CmbTheme?.ItemsSource is IEnumerable<ThemeChoice> items)
            {
                // The combo box is synced under _initialising, so CmbTheme_SelectionChanged does
                // not also save and apply.
                var was = _initialising;
                _initialising = true;
                CmbTheme.SelectedItem = items.FirstOrDefault(c => c.Theme == wanted);
                _initialising = was;
            }
            S.Settings.Theme = wanted;
            S.SaveSettings();
            Theme.Apply(wanted);
            UpdateThemeIcon();
        }

        private void UpdateThemeIcon()
        {
            if (IconTheme == null || BtnTheme == null) return;
            // The icon shows the theme a click would switch to: a sun in dark mode and a moon in
            // light mode.
            if (TryFindResource(Theme.IsDark ? "Geo.Sun" : "Geo.Moon") is System.Windows.Media.Geometry icon)
                IconTheme.Data = icon;
            BtnTheme.ToolTip = Theme.IsDark ? "Светлая тема" : "Тёмная тема";
        }

        // MARK: Перезапуск

        private void UpdateRenderMeta()
        {
            if (TxtRenderMeta == null) return;
            // Галочка отрисовки применяется только при запуске процесса — значит, к перезапуску.
            var wants = ChkSoftwareRender.IsChecked == true;
            // Compares the box with the value at process start. Toggling twice returns to the
            // start value, which clears pending and hides the restart button.
            var pending = wants != _softwareRenderAtStart;
            TxtRenderMeta.Text = pending
                ? "↻  Вступит в силу после перезапуска программы"
                : "↻  Нужен перезапуск программы";
            BtnRestartApp.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void BtnRestartApp_Click(object sender, RoutedEventArgs e)
        {
            // A connection counts as active while connecting as well, including the window's own
            // _connecting flag.
            var running = S.Core.State is CoreState.Running or CoreState.Connecting || _connecting;
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                ShowNotice("Не удалось перезапустить: путь к программе неизвестен.", null, null, null, "warn", null);
                return;
            }

            // The connection is closed before the new process starts, and interference is not
            // restored at this point. The launch argument differs by whether a connection was
            // active.
            if (running) await DisconnectAsync(restoreInterference: false);

            try
            {
                Process.Start(new ProcessStartInfo(exe)
                {
                    Arguments = running ? "--relaunch-connect" : "--relaunch",
                    UseShellExecute = true,
                    WorkingDirectory = Paths.AppDir
                });
            }
            catch (Exception ex)
            {
                // If the launch fails, the interference restore skipped at disconnect is done now,
                // before the notice.
                if (running) await RestoreInterferenceAsync();
                ShowNotice("Не удалось перезапустить.", ex.Message, null, null, "warn", null);
                return;
            }
            // The flag is set just before Shutdown, and only after the new process has started.
            _reallyExit = true;
            Application.Current.Shutdown();
        }

        // MARK: Подписки → «На подключение» (per-subscription updateViaProxy)

        /// <summary>Заполняет блок «На подключение» тиками per-subscription updateViaProxy.</summary>
        private void RefreshSubSettings()
        {
            if (ListSubSettings == null) return;
            // Each row takes the subscription's remarks as its title, or the host when the remarks
            // are empty, plus a shortened URL and the current tick.
            var rows = S.Subscriptions.Select(s => new SubSettingRow(
                s.Id,
                s.Remarks.Length > 0 ? s.Remarks : TryHost(s.Url),
                MaskUrl(s.Url),
                s.UpdateViaProxy)).ToList();
            ListSubSettings.ItemsSource = rows;
            TxtNoSubs.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Сначала схема + хост, чтобы сразу было видно, какая именно: URL подписки длинный.</summary>
        private static string MaskUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            return u.Scheme + "://" + u.Host + "/…";
        }

        private void SubProxy_Click(object sender, RoutedEventArgs e)
        {
            if (_initialising) return;
            // The checkbox Tag carries the subscription id, and an unknown id is ignored.
            if (!(sender is CheckBox cb && cb.Tag is string id)) return;
            var sub = S.Subscriptions.FirstOrDefault(s => s.Id == id);
            if (sub is null) return;
            // The tick is saved at once, and the server list is then refreshed.
            sub.UpdateViaProxy = cb.IsChecked == true;
            S.SaveSubscriptions();
            RefreshServers();
        }

        // MARK: Права администратора

        private void BtnElevate_Click(object sender, RoutedEventArgs e) => RelaunchAsAdmin();

        // MARK: Диагностика

        private void BtnDiag_Click(object sender, RoutedEventArgs e) => RunDiagnosticsIntoUi(verbose: true);

        /// <summary>Прогоняет диагностику и выводит результат плашками.</summary>
        private async void RunDiagnosticsIntoUi(bool verbose = false, bool withDnsCheck = true)
        {
            // The synchronous checks are shown at once. The list is shown again once the DNS check
            // has finished. Without withDnsCheck the DNS check, which goes to the network, is skipped.
            var items = Diagnostics.Run(S.Settings);
            // The synchronous results are shown at once. Only the DNS results arrive later.
            ShowDiagnostics(items);
            if (!withDnsCheck) return;

            // The DNS results are appended to the same list, and the whole list is rendered again.
            items.AddRange(await DnsCheck.RunAsync());

            // This covers the case where the continuation after the await does not run on the UI
            // thread.
            if (Dispatcher.CheckAccess()) FinishDiagnostics(items);
            else Dispatcher.BeginInvoke(new Action(() => FinishDiagnostics(items)));
        }

        /// <summary>Показываем только проблемы (+ короткая строка зелёных) — иначе в окне слишком много текста.</summary>
        private void ShowDiagnostics(List<DiagItem> items)
        {
            if (ListDiag == null) return;
            // Only failed checks become rows. Each row receives the same canStopDpi value,
            // computed once from the detected interference.
            var issues = items.Where(i => !i.Ok).ToList();
            var canStopDpi = _interference.Any(Interference.CanStop);
            ListDiag.ItemsSource = issues.Select(p => new DiagRow(p, canStopDpi)).ToList();

            // Plural takes the Russian forms for one, few and many, as in 1 проблема, 3 проблемы
            // and 5 проблем.
            TxtDiagSummary.Text = issues.Count == 0
                ? "✓  Всё в порядке."
                : "⚠  " + Plural(issues.Count, "проблема", "проблемы", "проблем") + ".";
            TxtDiagSummary.SetResourceReference(Control.ForegroundProperty, issues.Count == 0 ? "B.Ok" : "B.Warn");

            // Passed checks are listed as lower-case titles. With no passed checks, the line is
            // empty.
            var ok = items.Where(i => i.Ok).Select(i => i.Title.ToLowerInvariant()).ToList();
            TxtDiagOk.Text = ok.Count == 0
                ? ""
                : (issues.Count == 0 ? "Проверено: " : "Остальное в порядке: ") + string.Join(", ", ok) + ".";
        }

        /// <summary>Итог после проверки DNS: список показывается заново вместе с её пунктами.</summary>
        private void FinishDiagnostics(List<DiagItem> items) => ShowDiagnostics(items);

        private void BtnDiagAction_Click(object sender, RoutedEventArgs e)
        {
            // The action is chosen by the sender's Tag, and unknown tags do nothing.
            if (!(sender is FrameworkElement fe && fe.Tag is string tag)) return;
            switch (tag)
            {
                case "port":
                    ExpMore.IsExpanded = true;
                    TxtPort.Focus();
                    TxtPort.SelectAll();
                    TxtPort.BringIntoView();
                    break;
                case "geo":
                    ExpMore.IsExpanded = true;
                    BtnGeoUpdate?.BringIntoView();
                    // Calls the update handler directly, and its busy flag still blocks a second
                    // update.
                    BtnGeoUpdate_Click(this, new RoutedEventArgs());
                    break;
                case "elevate":
                    RelaunchAsAdmin();
                    break;
                case "interference":
                    BtnInterferenceStop_Click(this, new RoutedEventArgs());
                    break;
                case "folder":
                    // Opening a folder path with shell execute shows it in the system file
                    // manager.
                    try { Process.Start(new ProcessStartInfo(Paths.AppDir) { UseShellExecute = true }); }
                    catch (Exception ex) { ShowNotice("Не удалось открыть папку программы.", ex.Message, null, null, "warn", null); }
                    break;
            }
        }

        // MARK: Помехи

        private void ChkInterference_Changed(object sender, RoutedEventArgs e)
        {
            if (_initialising) return;
            // Both checkboxes are read together, whichever one raised the event.
            S.Settings.WarnAboutInterference = ChkWarnInterference.IsChecked == true;
            S.Settings.RestoreInterferenceOnDisconnect = ChkRestoreInterference.IsChecked == true;
            S.SaveSettings();
            UpdateInterferenceUi();
        }

        // MARK: Тест скорости

        private async void BtnSpeed_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts the test and, while a test runs, cancels it.
            if (_speedCts != null) { _speedCts.Cancel(); return; }

            if (S.Core.State != CoreState.Running || S.Core.LocalPort <= 0)
            {
                ShowNotice("Сначала подключитесь — измерять пока нечего.", null, null, null, "info", null);
                return;
            }
            var cts = new CancellationTokenSource();
            _speedCts = cts;
            TxtSpeedLabel.Text = "Измеряем…";
            BtnSpeed.ToolTip = "Нажмите, чтобы остановить измерение";
            ShowSpeed("Измеряю скорость через туннель…");
            var finished = false;
            try
            {
                // The Progress is created on the UI thread, so reports are posted back to it. The
                // finished flag stops a late report from overwriting the final text.
                var progress = new Progress<SpeedResult>(r =>
                {
                    if (!finished) ShowSpeed(Format(r, running: true));
                });
                var result = await SpeedTest.RunAsync(S.Core.LocalPort, progress, cts.Token);
                finished = true;
                // Negative values in both directions mean nothing was measured. A single negative
                // direction still goes through Format.
                ShowSpeed(result.DownMbps < 0 && result.UpMbps < 0
                    ? "Измерить не удалось — туннель не пропустил проверочный трафик."
                    : Format(result, running: false));
            }
            catch (OperationCanceledException)
            {
                finished = true;
                ShowSpeed("Измерение прервано.");
            }
            catch (Exception ex)
            {
                finished = true;
                S.Log.App(LogLevel.Warning, "Проверка скорости: " + ex.Message);
                ShowSpeed("Измерить не удалось.");
            }
            finally
            {
                // The source is cleared so the next click starts a new test. The button is enabled
                // again only while the core is running and statistics are on.
                cts.Dispose();
                _speedCts = null;
                TxtSpeedLabel.Text = "Тест скорости";
                BtnSpeed.ToolTip = "Измерить скорость через туннель";
                if (BtnSpeed != null) BtnSpeed.IsEnabled = S.Core.State == CoreState.Running && S.Settings.EnableStats;
            }
        }
    }
}
