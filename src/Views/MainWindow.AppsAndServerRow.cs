/*
 * Manages the per-application VPN list and the server and route rows on the main window. Every
 * edit to the app list (mode switch, toggle, removal, additions from the picker or the file
 * dialog) changes S.Settings.Apps and then goes through AppsChangedAsync, which saves, refreshes,
 * applies the change to the live connection and shows a notice. The server and route rows build
 * their dropdown menus from S.Profiles and S.Routings on each click. Choosing another server saves
 * ActiveProfileId and calls ReconnectAsync, the shared disconnect-then-connect path that
 * ReconcileLiveAsync also uses when settings no longer match what the running core reports.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Восстанавливает полные пути к программам из списка, у которых путь пуст или файл не найден:
    /// ищет их в фоне и, если что-то нашлось, сохраняет настройки и обновляет список.
    /// </summary>
    private async Task BackfillMissingAppPathsAsync()
    {
        List<string> missing;
        Dictionary<string, string> resolved;
        try
        {
            // Collects the file names of entries whose Path is blank or points to a missing file,
            // without duplicates ignoring case, so each name is looked up only once.
            missing = S.Settings.Apps
                .Where(a => string.IsNullOrWhiteSpace(a.Path) || !File.Exists(a.Path))
                .Select(a => a.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Nothing is missing, so no background work is started.
            if (missing.Count == 0) return;

            // The lookup runs on the thread pool. Because of ConfigureAwait(false) the code after
            // it may resume off the UI thread, which is why settings and controls are touched only
            // inside Dispatcher.InvokeAsync below.
            resolved = await Task.Run(() =>
            {
                // The map of known executables is built once and reused for every missing name.
                var map = InstalledApps.BuildKnownExeMap();
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in missing)
                {
                    string path = InstalledApps.ResolveExePath(file, map);
                    // An empty result means the file was not found; only names that resolved go
                    // into the dictionary.
                    if (path.Length > 0)
                    {
                        found[file] = path;
                        _ = AppIcons.For(path); // прогрев кэша значков
                    }
                }
                return found;
            }).ConfigureAwait(false);
            if (resolved.Count == 0) return;
            // When the window's dispatcher is shutting down, the update is dropped instead of
            // being queued.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

            await Dispatcher.InvokeAsync(() =>
            {
                bool changed = false;
                foreach (var app in S.Settings.Apps)
                {
                    if (!string.IsNullOrWhiteSpace(app.Path) && File.Exists(app.Path)) continue; // путь появился сам
                    // The dictionary compares ignoring case, so entries such as "App.exe" and
                    // "app.exe" receive the same resolved path.
                    if (resolved.TryGetValue(app.File, out var path)) { app.Path = path; changed = true; }
                }
                // Settings are saved and the list redrawn only when at least one entry got a path.
                if (!changed) return;
                S.SaveSettings();
                RefreshApps();
            });
        }
        catch
        {
        }
    }

    void UpdateAppsSummary()
    {
        // The control can still be null before the window content is loaded, so the method returns
        // early.
        if (TxtAppsSummary is null) return;
        var mode = S.Settings.AppsMode;
        TxtAppsSummary.Text = mode switch
        {
            AppGateMode.OnlySelected => "Только выбранные",
            AppGateMode.AllExcept => "Все, кроме выбранных",
            _ => "Все приложения",
        };
        int enabled = S.Settings.Apps.Count(a => a.Enabled);
        TxtAppsDetail.Text = AppsDetail(enabled);
        // The warning colour appears only for "only selected" mode with zero enabled entries, the
        // state in which CanReconnectNow refuses to connect.
        bool warn = mode == AppGateMode.OnlySelected && enabled == 0;
        // A resource reference rather than a fixed brush, so the colour follows a theme change.
        TxtAppsDetail.SetResourceReference(TextBlock.ForegroundProperty, warn ? "B.Warn" : "B.TextFaint");
    }

    /// <summary>Карточка «Приложения» на главной ведёт на их вкладку.</summary>
    private void BtnAppsCard_Click(object sender, RoutedEventArgs e) => TabApps.IsChecked = true;

    string AppsDetail(int enabled)
    {
        // The count text is built once and reused by both non-empty branches. For example, with 3
        // enabled entries in AllExcept mode the result is the Plural text for 3 followed by "
        // напрямую · остальные через VPN".
        string count = Plural(enabled, "программа", "программы", "программ");
        return S.Settings.AppsMode switch
        {
            AppGateMode.OnlySelected => enabled == 0
                ? (S.Core.State == CoreState.Running ? "список пуст — через VPN не идёт ни одна программа" : "список пуст — подключиться нельзя")
                : count + " через VPN · остальные напрямую",
            AppGateMode.AllExcept => enabled == 0 ? "исключений нет · все через VPN" : count + " напрямую · остальные через VPN",
            _ => "список не применяется",
        };
    }

    /// <summary>Общий хвост после любой правки.</summary>
    async Task AppsChangedAsync(string what, string? undoLabel = null, Action? onUndo = null)
    {
        // Order matters: settings are saved and the list and connection UI refreshed before the
        // change is applied to the live tunnel.
        S.SaveSettings();
        RefreshApps();
        UpdateConnectionUi();
        // With an empty "only selected" list on a running core the change is still applied, then a
        // warning offers two actions. The caller's undo label and action take priority; otherwise
        // the action opens the apps tab and the add menu.
        if (S.Settings.AppsMode == AppGateMode.OnlySelected && S.Settings.Apps.All(a => !a.Enabled)
            && S.Core.State == CoreState.Running)
        {
            await ApplyLiveAsync(what);
            ShowNotice(
                "Через VPN не идёт ни одна программа.",
                "В режиме «Только выбранные» список пуст — через туннель ходит только сам Луч.",
                undoLabel ?? "Добавить программу", onUndo ?? (() => { TabApps.IsChecked = true; BtnAppsAdd_Click(BtnAppsAdd, new()); }),
                "warn", "Отключиться", () => DisconnectAsync(true));
        }
        else
        {
            // Any other case passes the result of the live apply to the routing notice, together
            // with the optional undo.
            ShowRoutingNotice(await ApplyLiveAsync(what), undoLabel, onUndo);
        }
    }

    private async void AppsMode_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised while the radio buttons are being set from settings.
        if (_appsInitialising || _initialising) return;
        if (sender is not RadioButton { Tag: string tag }) return;
        // An unknown tag falls back to AppGateMode.All.
        var mode = tag switch { "only" => AppGateMode.OnlySelected, "except" => AppGateMode.AllExcept, _ => AppGateMode.All };
        // Re-selecting the current mode does nothing, so no save or live re-apply happens.
        if (S.Settings.AppsMode == mode) return;
        S.Settings.AppsMode = mode;
        await AppsChangedAsync("Режим приложений");
    }

    private async void AppToggle_Click(object sender, RoutedEventArgs e)
    {
        if (S.Settings.AppsMode == AppGateMode.All) return; // в режиме «Все» список не исполняется
        if (sender is not CheckBox { Tag: string file }) return;
        // Matches File exactly with case sensitivity, unlike the additions, which compare ignoring
        // case.
        var app = S.Settings.Apps.FirstOrDefault(a => a.File == file);
        if (app is null) return;
        app.Enabled = !app.Enabled;
        await AppsChangedAsync("Приложение " + file);
    }

    private async void BtnAppRemove_Click(object sender, RoutedEventArgs e)
    {
        if (S.Settings.AppsMode == AppGateMode.All) return;
        if (sender is not Button { Tag: string file }) return;
        // The index is kept so that undo can put the entry back where it was.
        int i = S.Settings.Apps.FindIndex(a => a.File == file);
        if (i < 0) return;
        var removed = S.Settings.Apps[i];
        string label = removed.Title.Length > 0 ? removed.Title : removed.File;
        S.Settings.Apps.RemoveAt(i);
        await AppsChangedAsync("Убрано приложение «" + label + "»", "Вернуть", () =>
        {
            // Undo restores the entry only if no entry with the same file name, ignoring case, was
            // added in the meantime. Clamp covers a list that has shrunk: for example, with the
            // entry removed from index 5 and the list now holding 3 items, it is inserted at index
            // 3, the end.
            if (!S.Settings.Apps.Any(a => a.File.Equals(removed.File, StringComparison.OrdinalIgnoreCase)))
            {
                S.Settings.Apps.Insert(Math.Clamp(i, 0, S.Settings.Apps.Count), removed);
                // The restore goes through the same save, refresh and apply path, but offers no
                // undo of its own.
                _ = AppsChangedAsync("Возвращено приложение «" + label + "»");
            }
        });
    }

    private void TxtAppsSearch_TextChanged(object sender, TextChangedEventArgs e) => RefreshApps();

    private void BtnAppsAdd_Click(object sender, RoutedEventArgs e)
    {
        // Opens the add button's own context menu under whichever element raised the click, 4 px
        // below it.
        var menu = BtnAppsAdd.ContextMenu;
        if (menu is null) return;
        menu.PlacementTarget = sender as UIElement ?? BtnAppsAdd;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.VerticalOffset = 4;
        menu.IsOpen = true;
    }

    private async void MenuAppsRunning_Click(object sender, RoutedEventArgs e) => await PickAppsAsync(AppPickerSource.Running);
    private async void MenuAppsInstalled_Click(object sender, RoutedEventArgs e) => await PickAppsAsync(AppPickerSource.Installed);

    private async Task PickAppsAsync(AppPickerSource source)
    {
        // Passes the file names already in the list to the picker.
        var existing = S.Settings.Apps.Select(a => a.File).ToList();
        var picker = new AppPickerWindow(source, existing) { Owner = this };
        // A cancelled dialog (false or null) adds nothing.
        if (picker.ShowDialog() != true) return;
        int added = AddPicks(picker.SelectedPicks);
        // Zero added means every pick was a duplicate or had an empty file name.
        if (added == 0) { ShowNotice("Выбранные программы уже есть в списке.", null, null); return; }
        await AppsChangedAsync("Добавлено: " + Plural(added, "программа", "программы", "программ"));
    }

    private async void MenuAppsFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите программу",
            Filter = "Программы (*.exe)|*.exe",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        var chosen = new List<AppPick>();
        var companions = new List<AppPick>();
        // The candidate list is fetched once and searched for related programs of each chosen
        // file.
        var all = InstalledApps.Candidates(null);
        foreach (string file in dlg.FileNames)
        {
            var pick = InstalledApps.FromFile(file);
            chosen.Add(pick);
            foreach (var rel in ProcessScanner.FindRelated(new RunningApp(pick.File, pick.Path, pick.Title, 0), all))
            {
                // A related program is skipped if it is already in settings, among the chosen
                // files, or already collected, all compared ignoring case.
                if (S.Settings.Apps.Any(a => a.File.Equals(rel.FileName, StringComparison.OrdinalIgnoreCase))) continue;
                if (chosen.Any(a => a.File.Equals(rel.FileName, StringComparison.OrdinalIgnoreCase))) continue;
                if (companions.Any(a => a.File.Equals(rel.FileName, StringComparison.OrdinalIgnoreCase))) continue;
                companions.Add(new AppPick { File = rel.FileName, Path = rel.FullPath, Title = rel.DisplayName });
            }
        }
        // The prompt names at most five companions, showing "Title (file)" when the title differs
        // from the file name. With 1 chosen file and 7 companions, five are listed followed by " и
        // ещё 2", and the confirm button reads "Добавить все (8)". Declining keeps only the chosen
        // files.
        if (companions.Count > 0
            && PromptWindow.ShowConfirm(this, "Добавить спутники " + (chosen.Count == 1 ? (chosen[0].Title.Length > 0 ? chosen[0].Title : chosen[0].File) : "выбранных программ") + "?",
                "Рядом найдены сопутствующие программы и службы:\n"
                    + string.Join(", ", companions.Take(5).Select(c => c.Title.Length > 0 && !c.Title.Equals(c.File, StringComparison.OrdinalIgnoreCase)
                        ? c.Title + " (" + c.File + ")" : c.File))
                    + (companions.Count > 5 ? $" и ещё {companions.Count - 5}" : "") + ".\n\n"
                    + "Игра или программа без своего лаунчера и античита может не работать. Добавить спутников с тем же правилом?",
                $"Добавить все ({chosen.Count + companions.Count})", false, "Только выбранный файл"))
        {
            chosen.AddRange(companions);
        }
        // Chosen files are not checked against settings here; AddPicks drops duplicates.
        int added = AddPicks(chosen);
        if (added == 0) { ShowNotice("Эти программы уже в списке.", null, null); return; }
        await AppsChangedAsync("Добавлено: " + Plural(added, "программа", "программы", "программ"));
    }

    /// <summary>Добавляет предложения, пропуская дубликаты; возвращает число добавленных.</summary>
    private int AddPicks(IEnumerable<AppPick> picks)
    {
        int added = 0;
        foreach (var p in picks)
        {
            // Each accepted pick joins the list at once, so a repeated name later in the same
            // batch is also skipped.
            if (p.File.Length == 0 || S.Settings.Apps.Any(a => a.File.Equals(p.File, StringComparison.OrdinalIgnoreCase))) continue;
            S.Settings.Apps.Add(p);
            added++;
        }
        return added;
    }

    // ===== Выпадашки =====

    /// <summary>Пустое меню под кнопкой: пункты добавляет и открывает его вызывающий.</summary>
    private static ContextMenu Flyout(FrameworkElement anchor) => new()
    {
        PlacementTarget = anchor,
        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        VerticalOffset = 4,
    };

    /// <summary>Пункт меню: header — текст или готовый элемент.</summary>
    private static MenuItem FlyoutItem(object header, RoutedEventHandler onClick, bool enabled = true)
    {
        // With enabled set to false the item is shown greyed out, and its handler is still
        // attached.
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += onClick;
        return item;
    }

    private static Separator FlyoutSeparator() => new();

    private void BtnServerRow_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built anew on every click, so it always reflects the current profiles and
        // selection.
        var menu = Flyout(BtnServerRow);
        string activeId = S.Settings.ActiveProfileId;
        // Favourites come first because true sorts above false in descending order, and OrderBy
        // keeps the original order within each group. At most 40 servers are listed.
        foreach (var p in S.Profiles.OrderByDescending(p => p.Favorite).Take(40))
        {
            var mi = FlyoutItem(ServerMenuHeader(p, p.Id == activeId), MenuServer_Click);
            // The Tag carries the profile id that MenuServer_Click reads back.
            mi.Tag = p.Id;
            menu.Items.Add(mi);
        }
        if (S.Profiles.Count == 0)
            menu.Items.Add(FlyoutItem("Серверов пока нет", (_, _) => { }, enabled: false));
        menu.Items.Add(FlyoutSeparator());
        // The probe item is disabled when no active profile exists.
        menu.Items.Add(FlyoutItem("Проверить связь напрямую", BtnProbe_Click, S.ActiveProfile is not null));
        menu.Items.Add(FlyoutItem("Все серверы…", (_, _) => TabServers.IsChecked = true));
        menu.IsOpen = true;
    }

    /// <summary>Сервер в меню, такой же, как на карточке: точка страны · имя · задержка.</summary>
    object ServerMenuHeader(ProfileItem p, bool active)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new Controls.FlagView
        {
            Code = p.CountryCode, Width = 24, Height = 16, CornerRadius = 3, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0),
            BadgeBrush = (Brush)FindResource("B.SurfaceAlt"), BadgeForeground = (Brush)FindResource("B.TextMuted"),
        });
        // Uses the country-cleaned Remarks, or the address when Remarks is empty. If that gives an
        // empty string, it falls back to the raw Remarks.
        string display = p.Remarks.Length > 0 ? ServerCountry.DisplayName(p.Remarks) : p.DisplayAddress;
        if (display.Length == 0) display = p.Remarks;
        var name = new TextBlock
        {
            Text = display, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = active ? FontWeights.Medium : FontWeights.Normal, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (active) name.SetResourceReference(TextBlock.ForegroundProperty, "B.Accent");
        row.Children.Add(name);
        var delay = new TextBlock
        {
            Text = p.DelayMs == ConnectivityTester.Untested ? "" : p.DelayMs == ConnectivityTester.Timeout ? "нет ответа" : p.DelayText, FontSize = 11, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Timeout is shown as an alert, 100 ms or more as a warning, and anything faster as OK:
        // for example, 150 gives B.Warn and 40 gives B.Ok.
        string tone = p.DelayMs == ConnectivityTester.Timeout ? "B.Alert" : p.DelayMs >= 100 ? "B.Warn" : "B.Ok";
        delay.SetResourceReference(TextBlock.ForegroundProperty, tone);
        row.Children.Add(delay);
        return row;
    }

    /// <summary>Название сервера без эмодзи-флага, с которым они часто идут подряд.</summary>
    static string CleanProfileName(ProfileItem? p)
    {
        // Same fallback chain as the menu header: no profile, then the address when Remarks is
        // empty, then the cleaned name, then the raw Remarks.
        if (p is null) return "Не выбран";
        if (p.Remarks.Length == 0) return p.DisplayAddress;
        string name = ServerCountry.DisplayName(p.Remarks);
        return name.Length > 0 ? name : p.Remarks;
    }

    private void RenderServerRow()
    {
        if (TxtServerName is null) return;
        var p = S.ActiveProfile;
        var mode = EffectiveMode();
        // The row looks inactive when the core is not running, the mode uses the joiner, or no
        // server is selected; this only dims the globe tile.
        bool inactive = S.Core.State != CoreState.Running || mode.UsesJoiner() || p is null;
        FlagServer.Code = p?.CountryCode ?? "";
        if (FlagGlobeTile is not null) FlagGlobeTile.Opacity = inactive ? 0.55 : 1;

        if (p is null)
        {
            TxtServerName.Text = "Не выбран";
            TxtServerName.ToolTip = null;
            TxtServerDetails.Text = "Добавьте ссылку на подписку или сервер";
        }
        else
        {
            string name = CleanProfileName(p);
            TxtServerName.Text = name;
            // The tooltip shows the raw Remarks only when it is non-empty and the cleaned name
            // differs from it.
            TxtServerName.ToolTip = !string.Equals(name, p.Remarks, StringComparison.Ordinal) && p.Remarks.Length > 0 ? p.Remarks : null;
            TxtServerDetails.Text = p.DisplayProtocol + " · " + p.DisplayAddress;
        }
        // The probe and connection details are redrawn with every server row render.
        RenderProbe();
        RenderConnectionDetails();
    }

    private void RenderRouteRow()
    {
        if (TxtRouteName is null) return;
        var r = S.ActiveRouting;
        // Only the last catch-all rule decides the "rest" text. With no catch-all rule, or one
        // with any other tag, the text says traffic goes through VPN.
        var catchAll = r.Rules.LastOrDefault(x => x.IsCatchAll);
        // The catch-all rule is not counted among disabled rules.
        int disabled = r.Rules.Count(x => !x.IsCatchAll && !x.Enabled);
        string rest = catchAll?.OutboundTag switch { "direct" => "остальное напрямую", "block" => "остальное блокируется", _ => "остальное через VPN" };
        TxtRouteName.Text = r.Name;
        // For example, 5 rules with 2 disabled give the Plural text for 5 followed by ", 2
        // выключено". When none are disabled, the "rest" text is shown instead.
        TxtRouteDesc.Text = Plural(r.Rules.Count, "правило", "правила", "правил")
            + (disabled > 0 ? $", {disabled} выключено" : " · " + rest);
    }

    /// <summary>«Маршруты» — это профили, не правила одного профиля: выпадашка переключает профиль целиком.</summary>
    private void BtnRoutesRow_Click(object sender, RoutedEventArgs e)
    {
        var menu = Flyout(BtnRoutesRow);
        string activeId = S.ActiveRouting.Id;
        foreach (var r in S.Routings)
        {
            // Copied into a local so that each menu handler captures its own routing id.
            string id = r.Id;
            // The check mark or four spaces keep the names aligned.
            var name = new TextBlock { Text = (id == activeId ? "✓  " : "    ") + r.Name };
            if (id == activeId) { name.FontWeight = FontWeights.Medium; name.SetResourceReference(TextBlock.ForegroundProperty, "B.Accent"); }
            menu.Items.Add(FlyoutItem(name, async (_, _) => await ApplyRoutingAsync(id)));
        }
        menu.Items.Add(FlyoutSeparator());
        menu.Items.Add(FlyoutItem("Настроить маршруты…", (_, _) => TabRouting.IsChecked = true));
        menu.IsOpen = true;
    }

    private async void MenuServer_Click(object sender, RoutedEventArgs e)
    {
        // The Tag was set to the profile id when the menu was built.
        if (sender is not MenuItem { Tag: string id }) return;
        var p = S.Profiles.FirstOrDefault(x => x.Id == id);
        if (p is not null) await SelectServerAsync(p);
    }

    /// <summary>Переключение сервера: у загонщика сервера нет вовсе, у остальных новый подхватывается на переподключении.</summary>
    private async Task SelectServerAsync(ProfileItem p)
    {
        if (_initialising) return;
        // Computed before the overwrite. Settings are saved even when the same server is chosen
        // again.
        bool changed = S.Settings.ActiveProfileId != p.Id;
        S.Settings.ActiveProfileId = p.Id;
        S.SaveSettings();
        _probeAdapter = null;
        UpdateConnectionUi();
        RefreshServers();
        // Reconnects only when the selection actually changed, the core is running and the running
        // mode is not joiner-based; otherwise the new server is used on the next connect.
        if (changed && S.Core.State == CoreState.Running && !S.Core.RunningMode.UsesJoiner())
        {
            S.Log.App(LogLevel.Info, "Сервер переключён на «" + CleanProfileName(p) + "» — переподключаюсь.");
            await ReconnectAsync();
        }
    }

    /// <summary>Отключается и подключается: нужен, когда работающий туннель устарел (режим, сервер, звонок).</summary>
    private async Task<bool> ReconnectAsync()
    {
        await DisconnectAsync(restoreInterference: false);
        // A new session watches the core lines for interference afresh.
        _interferenceHint = InterferenceHint.None;
        S.Log.ResetInterference();
        await ConnectAsync(true);
        // The result reports whether the core ended up running after the new connect.
        return S.Core.State == CoreState.Running;
    }

    /// <summary>Готова ли настройка к подключению.</summary>
    private bool CanReconnectNow(out string why)
    {
        // Checks run in order and the first failure supplies the reason. For example, while a
        // connection is in progress the answer is "идёт подключение" even if no server is set.
        why = "";
        if (_connecting) { why = "идёт подключение"; return false; }
        var mode = S.Settings.Mode;
        if (mode.UsesJoiner() && S.WhitelistLink is null) { why = "нет ссылки на звонок"; return false; }
        if (!mode.UsesJoiner() && S.ActiveProfile is null) { why = "нет сервера"; return false; }
        // TUN modes need administrator rights.
        if (mode.UsesTun() && !Elevation.IsAdministrator) { why = "нужны права администратора"; return false; }
        // Mirrors the warning state shown by UpdateAppsSummary.
        if (S.Settings.AppsMode == AppGateMode.OnlySelected && S.Settings.Apps.All(a => !a.Enabled)) { why = "список приложений пуст"; return false; }
        return true;
    }

    /// <summary>Сверка правок, сделанных во время запущенного подключения, с тем, как сейчас всё устроено.</summary>
    private async Task ReconcileLiveAsync()
    {
        // Nothing is reconciled when the core is stopped, still connecting, or stopped by the
        // user.
        if (S.Core.State != CoreState.Running || _connecting || _userStopped) return;
        // A mode mismatch forces a reconnect, except when the settings mode is Whitelist.
        if (S.Settings.Mode != S.Core.RunningMode && S.Settings.Mode != RunMode.Whitelist)
        {
            S.Log.App(LogLevel.Info, "Режим сменили во время подключения — переподключаюсь.");
            await ReconnectAsync();
        }
        else if (!S.Core.RunningMode.UsesJoiner() && S.ActiveProfile is { } p && S.Core.ActiveProfile is { } running && p.Id != running.Id)
        {
            S.Log.App(LogLevel.Info, "Сервер сменили на «" + CleanProfileName(p) + "» — переподключаюсь.");
            await ReconnectAsync();
        }
        else if (S.Settings.ActiveRoutingId != S.Core.RunningRoutingId)
        {
            // A routing mismatch is applied to the live connection without reconnecting. At most
            // one of the three branches runs per call: mode first, then server, then routing.
            ShowRoutingNotice(await ApplyLiveAsync("Набор, выбранный во время подключения"), null, null);
        }
    }
}
