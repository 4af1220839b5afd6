/*
 * Handles the main window's actions for subscriptions, pasted server links, the server list, bulk
 * latency checks and the settings page. Each handler changes the shared collections or settings on
 * S, saves them through the matching Save calls, then refreshes the server list and the connection
 * UI. Handlers that touch the server in use decide whether to reconnect, disconnect or apply
 * changes live, and most of them skip that while the running mode uses the joiner. Settings move
 * both ways: LoadSettingsIntoUi copies S.Settings into controls, and the change handlers copy
 * controls back through ApplyTogglesToSettings, ignored while _initialising is set.
 */
using System.Windows;
using System.Windows.Controls;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class MainWindow : Window
{
    private async void BtnSubDelete_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the subscription Id; a stale or foreign sender just returns.
        if (sender is not Button { Tag: string id }) return;
        var sub = S.Subscriptions.FirstOrDefault(s => s.Id == id);
        if (sub is null) return;

        var mine = S.Profiles.Where(p => p.SubId == id).ToList();
        // True only when the active profile belongs to this subscription, the core is running,
        // starting or a connect is under way, and the mode does not use the joiner. It is worked
        // out before the prompt so the dialog can warn about the dropped connection.
        var touchesActive = mine.Any(p => p.Id == S.Settings.ActiveProfileId)
                            && (S.Core.State is CoreState.Running or CoreState.Starting || _connecting)
                            && !S.Core.RunningMode.UsesJoiner();

        var details = (mine.Count > 0 ? $"Серверы ({mine.Count} шт.) исчезнут из списка вместе с избранным и замерами задержки. " : "")
                      + (touchesActive ? "Текущее подключение будет разорвано. " : "");
        if (!PromptWindow.ShowConfirm(this, $"Удалить подписку «{sub.Remarks}»?", details + "Ссылку на подписку можно будет добавить снова.", "Удалить подписку", destructive: true)) return;

        // The disconnect is awaited before any profile is removed, so the core stops while its
        // profile still exists.
        if (touchesActive) await DisconnectAsync();

        foreach (var profile in mine) S.Profiles.Remove(profile);
        S.Subscriptions.Remove(sub);
        _subErrors.Remove(id);
        // If the active profile went with the subscription, the first remaining profile takes
        // over, or an empty Id when none are left.
        if (S.Profiles.All(p => p.Id != S.Settings.ActiveProfileId))
            S.Settings.ActiveProfileId = S.Profiles.FirstOrDefault()?.Id ?? "";

        // Profiles, subscriptions and settings may all have changed, so all three are saved.
        S.SaveProfiles();
        S.SaveSubscriptions();
        S.SaveSettings();
        RefreshServers();
        UpdateConnectionUi();
        ShowNotice($"Подписка «{sub.Remarks}» удалена.");
    }

    // ---- manual links ------------------------------------------------------

    private void ImportLinks(string text, bool fromEmptyCard = false)
    {
        // Parses every link in the text; a parsed profile with the same Address, Port and Id2 as
        // an existing one replaces it instead of being added.
        var result = LinkParser.ParseMany(text);
        if (result.Profiles.Count == 0)
        {
            var warn = "Это не похоже на ссылку. Нужна ссылка https:// на подписку или vless://, vmess://, trojan://, ss:// на сервер.";
            // When called from the empty-list card, the error is shown on that card rather than as
            // a notice.
            if (fromEmptyCard) ShowEmptyLinkError(warn);
            else ShowNotice("Ссылок не найдено.", detail: warn, style: "warn");
            return;
        }

        int added = 0;
        var updatedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in result.Profiles)
        {
            var same = S.Profiles.FirstOrDefault(x => x.Address == p.Address && x.Port == p.Port && x.Id2 == p.Id2);
            if (same is not null)
            {
                // The replacement inherits Id, favourite flag, subscription link and country, so
                // anything that refers to the old profile by Id still finds it.
                p.Id = same.Id;
                p.Favorite = same.Favorite;
                p.SubId = same.SubId;
                p.Country = same.Country;
                // Replaced at the same index so the list order is kept.
                S.Profiles[S.Profiles.IndexOf(same)] = p;
                updatedIds.Add(p.Id);
            }
            else
            {
                S.Profiles.Add(p);
                added++;
            }
        }
        // S.Profiles cannot be empty here, because at least one parsed profile was added or
        // replaced.
        if (string.IsNullOrEmpty(S.Settings.ActiveProfileId)) S.Settings.ActiveProfileId = S.Profiles[0].Id;

        S.SaveProfiles();
        S.SaveSettings();
        RefreshServers();
        UpdateConnectionUi();

        // Parse errors go to the log as warnings; the notice only reports their count.
        foreach (var err in result.Errors) S.Log.App(LogLevel.Warning, err);

        // A reconnect is offered only when a replaced profile is in use by a running core outside
        // joiner mode, either as the core's active profile or as the server of an enabled routing
        // rule's outbound tag. A core that is still starting does not count.
        var liveAffected = updatedIds.Count > 0
                           && S.Core.State == CoreState.Running
                           && !S.Core.RunningMode.UsesJoiner()
                           && ((S.Core.ActiveProfile?.Id is { } activeId && updatedIds.Contains(activeId))
                               || S.ActiveRouting.Rules.Any(r => r.Enabled && r.OutboundTag.ServerId() is { } id && updatedIds.Contains(id)));

        // Replacements are counted by difference: 5 parsed profiles with 2 new gives added 2,
        // updated 3. A single new profile gets a headline with its name.
        var updated = result.Profiles.Count - added;
        string headline = updated > 0 ? $"Добавлено: {added}, обновлено: {updated}."
                        : added == 1 ? $"Сервер «{CleanProfileName(result.Profiles[0])}» добавлен."
                        : $"Добавлено серверов: {added}.";
        string? detail = result.Errors.Count > 0 ? $"Не удалось разобрать строк: {result.Errors.Count}." : null;

        if (liveAffected)
        {
            // The reconnect hint is worded fully when it stands alone and shortened when appended
            // to the parse-error count.
            detail = detail == null
                ? "Параметры используемого сервера обновились — переподключитесь, чтобы применить их."
                : detail + " Параметры используемого сервера обновились.";
            ShowNotice(headline, detail, action: "Переподключить", onAction: () => _ = ReconnectAsync(),
                style: result.Errors.Count > 0 ? "info" : "ok");
        }
        else
        {
            ShowNotice(headline, detail, style: result.Errors.Count > 0 ? "info" : "ok");
        }
    }

    // ---- server list actions -----------------------------------------------

    private void BtnUseServer_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the profile Id. Choosing a server always saves it as active and switches
        // to the Connect tab.
        if (sender is not Button { Tag: string id }) return;
        var changed = S.Settings.ActiveProfileId != id;
        S.Settings.ActiveProfileId = id;
        S.SaveSettings();
        RefreshServers();
        TabConnect.IsChecked = true;
        // A running core reconnects only when the server really changed and the mode does not use
        // the joiner. Any state other than Running starts a connection, and a running core on the
        // same server is left alone.
        if (S.Core.State == CoreState.Running && changed && !S.Core.RunningMode.UsesJoiner())
            _ = ReconnectAsync();
        else if (S.Core.State != CoreState.Running)
            _ = ConnectAsync();
    }

    private void BtnFavorite_Click(object sender, RoutedEventArgs e)
    {
        // Toggling a favourite only saves and redraws; the core is not touched.
        if (sender is not Button { Tag: string id }) return;
        var profile = S.Profiles.FirstOrDefault(x => x.Id == id);
        if (profile == null) return;
        profile.Favorite = !profile.Favorite;
        S.SaveProfiles();
        RefreshServers();
    }

    private async void BtnDeleteServer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        var idx = S.Profiles.FindIndex(x => x.Id == id);
        if (idx < 0) return;

        // The profile, its index and the previous active Id are captured before removal so the
        // undo action can put everything back.
        var removed = S.Profiles[idx];
        var wasActiveId = S.Settings.ActiveProfileId;
        // Counts as touching the active server if it is either the saved active profile or the
        // profile the core is running.
        bool touchesActive = wasActiveId == id || S.Core.ActiveProfile?.Id == id;
        bool touchesLive = touchesActive && (S.Core.State is CoreState.Running or CoreState.Starting || _connecting)
                           && !S.Core.RunningMode.UsesJoiner();
        var name = CleanProfileName(removed);

        // Deletion happens at once without confirmation; the notice's Вернуть action is the way
        // back.
        S.Profiles.RemoveAt(idx);
        if (S.Settings.ActiveProfileId == id) S.Settings.ActiveProfileId = S.Profiles.FirstOrDefault()?.Id ?? "";
        S.SaveProfiles();
        S.SaveSettings();
        RefreshServers();
        UpdateConnectionUi();

        ShowNotice($"Сервер «{name}» удалён.", action: "Вернуть", onAction: () => RestoreDeletedServerAsync(removed, idx, wasActiveId));

        // If the live connection used the deleted server, it reconnects to the new active profile,
        // or disconnects when the list is now empty. Otherwise a running core gets ApplyLiveAsync
        // so its configuration reflects the removal.
        if (touchesLive)
        {
            if (S.ActiveProfile != null)
            {
                S.Log.App(LogLevel.Info, $"Текущий сервер «{name}» удалён — переподключаюсь к «{CleanProfileName(S.ActiveProfile)}».");
                await ReconnectAsync();
            }
            else
            {
                S.Log.App(LogLevel.Info, $"Текущий сервер «{name}» удалён, серверов не осталось — отключаюсь.");
                await DisconnectAsync();
            }
        }
        else if (S.Core.State == CoreState.Running)
        {
            await ApplyLiveAsync($"Удаление сервера «{name}»");
        }
    }

    /// <summary>
    /// Undo for a deletion. It does nothing if a profile with the same Id is back already, for
    /// example when the action runs twice. The index is clamped to the current list: deleted at 4
    /// with 2 profiles left, it is inserted at 2, the end.
    /// </summary>
    private async Task RestoreDeletedServerAsync(ProfileItem removed, int idx, string wasActiveId)
    {
        if (S.Profiles.Any(x => x.Id == removed.Id)) return;
        var pos = Math.Clamp(idx, 0, S.Profiles.Count);
        S.Profiles.Insert(pos, removed);
        // The restored profile becomes active again if it was active before, or if no profile is
        // active now.
        var restoreActive = wasActiveId == removed.Id || string.IsNullOrEmpty(S.Settings.ActiveProfileId);
        if (restoreActive) S.Settings.ActiveProfileId = removed.Id;
        S.SaveProfiles();
        S.SaveSettings();
        RefreshServers();
        UpdateConnectionUi();

        if (S.Core.State == CoreState.Running && !S.Core.RunningMode.UsesJoiner())
        {
            // Reconnects when the restored profile is now active but the core runs another one;
            // otherwise the running configuration is updated in place.
            if (restoreActive && S.Core.ActiveProfile?.Id != removed.Id)
                await ReconnectAsync();
            else
                await ApplyLiveAsync($"Возврат сервера «{CleanProfileName(removed)}»");
        }
    }

    // ---- pings -------------------------------------------------------------

    private async void BtnPing_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The button stays disabled during the measurement, and the finally block re-enables it
        // and redraws even if measuring throws.
        btn.IsEnabled = false;
        TxtPingAll.Text = "Проверяем…";
        try
        {
            // A snapshot of the list is measured, so edits to S.Profiles during the await do not
            // affect the run. The progress callback is empty; the list is redrawn once at the end.
            var list = S.Profiles.ToList();
            await ConnectivityTester.MeasureAllAsync(list, _ => { }, S.Settings.TunName);
        }
        finally
        {
            btn.IsEnabled = true;
            TxtPingAll.Text = "Проверить все";
            // _probeAdapter is reset to null before RenderProbe redraws.
            _probeAdapter = null;
            RefreshServers();
            RenderProbe();
        }
    }

    // ---- settings ----------------------------------------------------------

    private void LoadSettingsIntoUi()
    {
        var st = S.Settings;
        TxtPort.Text = st.LocalPort.ToString();
        ChkAllowLan.IsChecked = st.AllowLan;
        ChkSniffing.IsChecked = st.EnableSniffing;
        ChkSniffRouteOnly.IsChecked = st.SniffRouteOnly;
        ChkBlockQuic.IsChecked = st.BlockQuic;
        ChkFragment.IsChecked = st.EnableFragment;
        ChkMux.IsChecked = st.EnableMux;
        TxtMuxConcurrency.Text = st.MuxConcurrency.ToString();
        ChkStats.IsChecked = st.EnableStats;
        TxtTunName.Text = st.TunName;
        TxtTunMtu.Text = st.TunMtu.ToString();
        ChkTunIpv6.IsChecked = st.TunIpv6;
        // ChkBlockDnsLeak and TxtGeoSourceUrl are null-checked; the other controls are used
        // directly.
        if (ChkBlockDnsLeak != null) ChkBlockDnsLeak.IsChecked = st.BlockDnsLeak;
        TxtWhitelistName.Text = st.WhitelistName;
        ChkWhitelistVideoSettings.IsChecked = st.WhitelistVideoMode;
        RenderCallPlatform();
        TxtDirectDns.Text = st.DirectDns;
        TxtRemoteDns.Text = st.RemoteDns;
        TxtBootstrapDns.Text = st.BootstrapDns;
        if (TxtGeoSourceUrl != null) TxtGeoSourceUrl.Text = st.GeoSourceUrl;
        RenderGeoStatus();
        ChkWarnInterference.IsChecked = st.WarnAboutInterference;
        ChkRestoreInterference.IsChecked = st.RestoreInterferenceOnDisconnect;
        ChkAutostart.IsChecked = Autostart.IsEnabled();
        ShowAutostartBadge();
        ChkConnectOnStart.IsChecked = st.ConnectOnStart;
        ChkStartMinimized.IsChecked = st.StartMinimized;
        ChkCloseToTray.IsChecked = st.CloseToTray;
        ChkSoftwareRender.IsChecked = st.SoftwareRendering;
        _softwareRenderAtStart = st.SoftwareRendering;
        UpdateRenderMeta();
        ChkDebugTrace.IsChecked = st.DebugTrace;
        UpdateTraceBanner();

        var levels = new[]
        {
            new LevelChoice(LogLevel.None, "Ничего"),
            new LevelChoice(LogLevel.Error, "Ошибки"),
            new LevelChoice(LogLevel.Warning, "Предупреждения"),
            new LevelChoice(LogLevel.Info, "Информация"),
            new LevelChoice(LogLevel.Debug, "Отладка"),
        };
        CmbCoreLogLevel.ItemsSource = levels;
        // An unknown stored level falls back to levels[2], Warning.
        CmbCoreLogLevel.SelectedItem = levels.FirstOrDefault(l => l.Level == st.LogLevel) ?? levels[2];

        var days = new List<int> { 3, 7, 14, 30 };
        // A positive custom retention outside the presets joins the list, so 10 gives 3, 7, 10,
        // 14, 30 after sorting. Zero or negative values are not added, leave only the presets, and
        // fall back to dayChoices[1], which is 7.
        if (!days.Contains(st.LogRetentionDays) && st.LogRetentionDays > 0) days.Add(st.LogRetentionDays);
        var dayChoices = days.OrderBy(d => d).Select(d => new DaysChoice(d, Plural(d, "день", "дня", "дней"))).ToList();
        CmbLogRetention.ItemsSource = dayChoices;
        CmbLogRetention.SelectedItem = dayChoices.FirstOrDefault(c => c.Days == st.LogRetentionDays) ?? dayChoices[1];

        var themes = new[]
        {
            new ThemeChoice(AppTheme.Negotiated, "Как в Windows"),
            new ThemeChoice(AppTheme.Light, "Светлая"),
            new ThemeChoice(AppTheme.Dark, "Тёмная"),
        };
        CmbTheme.ItemsSource = themes;
        // An unknown stored theme falls back to following Windows.
        CmbTheme.SelectedItem = themes.FirstOrDefault(t => t.Theme == st.Theme) ?? themes[0];
        UpdateThemeIcon();

        TxtVersion.Text = AppInfo.Version;
        ChkCheckUpdates.IsChecked = st.CheckUpdates;

        // The Manual radio button is only shown when the stored mode is already Manual.
        ModeManual.Visibility = st.Mode == RunMode.Manual ? Visibility.Visible : Visibility.Collapsed;
        switch (st.Mode)
        {
            case RunMode.Tun: ModeTun.IsChecked = true; break;
            case RunMode.Whitelist: ModeWhitelist.IsChecked = true; break;
            case RunMode.Manual: ModeManual.IsChecked = true; break;
            default: ModeProxy.IsChecked = true; break;
        }

        // A stored Whitelist mode is not kept: it is rewritten to Tun and saved during loading,
        // overriding the radio button set just above.
        if (st.Mode == RunMode.Whitelist)
        {
            st.Mode = RunMode.Tun;
            ModeTun.IsChecked = true;
            S.SaveSettings();
        }

        RefreshSubSettings();
    }

    private static string PlatformName(WhitelistPlatform p) => JoinerLink.DisplayName(p);

    private void RenderCallPlatform()
    {
        // Prefers the platform from the current S.WhitelistLink and otherwise shows the saved
        // platform.
        if (TxtCallPlatform == null) return;
        TxtCallPlatform.Text = S.WhitelistLink is { } link
            ? $"Сейчас: {PlatformName(link.Platform)} — по текущей ссылке"
            : $"Сейчас: {PlatformName(S.Settings.WhitelistPlatform)} — по последней ссылке";
    }

    private void CommitFocusedSetting()
    {
        // Commits the focused text box straight away, without waiting for its LostFocus event.
        if (System.Windows.Input.FocusManager.GetFocusedElement(this) is TextBox tb) CommitText(tb);
    }

    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        // While _initialising is set, change events are ignored so control updates made in code do
        // not save settings again.
        if (_initialising) return;
        ApplyTogglesToSettings();
        S.SaveSettings();
        AfterSettingChanged(sender as FrameworkElement);
    }

    private void SettingCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initialising) return;
        ApplyTogglesToSettings();
        S.SaveSettings();
        AfterSettingChanged(sender as FrameworkElement);
    }

    private void SettingText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) CommitText(tb);
    }

    private void SettingText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the box, clears keyboard focus and marks the key handled; other keys pass
        // through.
        if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox tb) return;
        CommitText(tb);
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void ApplyTogglesToSettings()
    {
        var st = S.Settings;
        // Comparing with true maps an unset or indeterminate check box to false. Text fields are
        // not read here; they go through CommitText.
        st.AllowLan = ChkAllowLan.IsChecked == true;
        st.EnableSniffing = ChkSniffing.IsChecked == true;
        st.SniffRouteOnly = ChkSniffRouteOnly.IsChecked == true;
        st.BlockQuic = ChkBlockQuic.IsChecked == true;
        st.EnableFragment = ChkFragment.IsChecked == true;
        st.EnableMux = ChkMux.IsChecked == true;
        st.EnableStats = ChkStats.IsChecked == true;
        st.TunIpv6 = ChkTunIpv6.IsChecked == true;
        if (ChkBlockDnsLeak != null) st.BlockDnsLeak = ChkBlockDnsLeak.IsChecked == true;
        st.WhitelistVideoMode = ChkWhitelistVideoSettings.IsChecked == true;
        st.ConnectOnStart = ChkConnectOnStart.IsChecked == true;
        st.StartMinimized = ChkStartMinimized.IsChecked == true;
        st.CloseToTray = ChkCloseToTray.IsChecked == true;
        st.SoftwareRendering = ChkSoftwareRender.IsChecked == true;
        st.CheckUpdates = ChkCheckUpdates.IsChecked == true;
        // The combo values are only written when a typed choice is selected, so an empty selection
        // keeps the stored value.
        if (CmbCoreLogLevel.SelectedItem is LevelChoice lc) st.LogLevel = lc.Level;
        if (CmbLogRetention.SelectedItem is DaysChoice dc) st.LogRetentionDays = dc.Days;
    }
}
