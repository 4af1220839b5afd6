/*
 * Handles the routing rule-set editor actions (restore, rename, delete, import and export of rule
 * sets) and the server list, including search and favourite filters, adding servers or
 * subscriptions from pasted text, and refreshing subscriptions. Most handlers change the shared S
 * store, persist it with the matching Save call, then redraw through RefreshServers,
 * RefreshRoutingEditor and related render methods. _editingRouting is the rule set open in the
 * editor; changes that affect the active set are passed on through ApplyRoutingAsync or
 * ApplyLiveAsync. Subscription failures are kept per subscription id in _subErrors, which
 * BuildSubInfo and BuildSubWarning read whenever the list is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class MainWindow
{
    /// <summary>
    /// Only built-in sets can be restored. The views are redrawn only when S.RestoreBuiltIn returns
    /// true; AfterRulesChangedAsync then pushes the restored rules on if this set is the active
    /// one.
    /// </summary>
    private async void BtnRoutingRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRouting == null || !_editingRouting.IsBuiltIn) return;
        bool ok = PromptWindow.ShowConfirm(this,
            $"Вернуть набор «{_editingRouting.Name}» к исходному виду?",
            "Все ваши изменения в этом встроенном наборе правил будут сброшены к заводским.",
            "Вернуть исходные", destructive: true);
        if (!ok) return;
        if (S.RestoreBuiltIn(_editingRouting))
        {
            RefreshRoutingEditor();
            RefreshServers();
            await AfterRulesChangedAsync();
            ShowNotice($"Набор «{_editingRouting.Name}» восстановлен к исходным правилам.");
        }
    }

    /// <summary>
    /// Built-in sets keep their names, and the notice points to duplicating instead. A cancelled or
    /// blank prompt leaves the name alone, and the saved name is trimmed. The route row and tray
    /// menu are redrawn along with the editor and server list.
    /// </summary>
    private void BtnRoutingRename_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRouting == null) return;
        if (_editingRouting.IsBuiltIn)
        {
            ShowNotice("Встроенный набор нельзя переименовать.", "Нажмите «Дублировать набор», чтобы создать изменяемую копию.", style: "info");
            return;
        }
        string? name = PromptWindow.ShowPrompt(this, "Переименовать набор", "Название набора", _editingRouting.Name, "Сохранить");
        if (string.IsNullOrWhiteSpace(name)) return;

        _editingRouting.Name = name.Trim();
        S.SaveRoutings();
        RefreshRoutingEditor();
        RefreshServers();
        RenderRouteRow();
        SyncTrayMenu();
    }

    private async void BtnRoutingDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRouting == null) return;
        if (_editingRouting.IsBuiltIn) { ShowNotice("Встроенный набор нельзя удалить.", style: "info"); return; }
        // Refusing to delete the last set guarantees that S.Routings[0] exists after the removal
        // below.
        if (S.Routings.Count <= 1) { ShowNotice("Нельзя удалить единственный набор правил.", style: "warn"); return; }

        bool ok = PromptWindow.ShowConfirm(this,
            $"Удалить набор «{_editingRouting.Name}»?",
            "Набор и все его правила будут удалены. Встроенные наборы останутся на месте.",
            "Удалить набор", destructive: true);
        if (!ok) return;

        var removed = _editingRouting;
        S.Routings.Remove(removed);
        // The first remaining set becomes the editor's set in every case, but it becomes the
        // active set only when the deleted set was active.
        var fallback = S.Routings[0];
        bool wasActive = S.Settings.ActiveRoutingId == removed.Id;
        if (wasActive)
        {
            S.Settings.ActiveRoutingId = fallback.Id;
            S.SaveSettings();
        }
        _editingRouting = fallback;
        S.SaveRoutings();
        RefreshRoutingEditor();
        RefreshServers();

        // Settings and routings are already saved at this point, so the fallback is applied only
        // after the store is consistent.
        if (wasActive) await ApplyRoutingAsync(fallback.Id);
        ShowNotice($"Набор «{removed.Name}» удалён.", style: "info");
    }

    /// <summary>
    /// Reads a JSON array of RoutingRuleItem with case-insensitive property names and wraps it in a
    /// new editable set named after the file without its extension. An empty array or a literal
    /// null gives a warning, and any read or parse exception is shown as a warning with its
    /// message.
    /// </summary>
    private async void BtnRoutingImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Файл правил v2rayN",
            Filter = "Правила маршрутизации (*.json)|*.json|Все файлы (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            string body = System.IO.File.ReadAllText(dlg.FileName);
            var imported = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<RoutingRuleItem>>(body,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (imported == null || imported.Count == 0)
            {
                ShowNotice("В файле не найдено ни одного правила.", style: "warn");
                return;
            }

            var profile = new RoutingProfile
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName),
                Description = $"Импортировано из файла, {Plural(imported.Count, "правило", "правила", "правил")}.",
                Rules = imported,
                IsBuiltIn = false,
            };
            EnsureFallbackRule(profile);

            S.Routings.Add(profile);
            S.SaveRoutings();
            _editingRouting = profile;

            // The imported set is applied right away, before the editor and server list are
            // redrawn.
            await ApplyRoutingAsync(profile.Id);
            RefreshRoutingEditor();
            RefreshServers();
            ShowNotice($"Импортирован набор «{profile.Name}» ({Plural(profile.Rules.Count, "правило", "правила", "правил")}).");
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось прочитать файл правил.", ex.Message, style: "warn");
        }
    }

    /// <summary>
    /// Writes only the Rules list, indented, which is the same array shape the import handler reads
    /// back. A set named "Home" is offered as "Home.rules.json". Write failures turn into a warning
    /// notice.
    /// </summary>
    private void BtnRoutingExport_Click(object sender, RoutedEventArgs e)
    {
        if (_editingRouting == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Сохранить правила",
            FileName = $"{_editingRouting.Name}.rules.json",
            Filter = "Правила маршрутизации (*.json)|*.json",
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            string body = System.Text.Json.JsonSerializer.Serialize(_editingRouting.Rules,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(dlg.FileName, body);
            ShowNotice($"Правила сохранены в {System.IO.Path.GetFileName(dlg.FileName)}.");
        }
        catch (Exception ex)
        {
            ShowNotice("Не удалось сохранить файл правил.", ex.Message, style: "warn");
        }
    }

    /// <summary>
    /// For a set that is not active, nothing is applied. The notice says it is unused only while
    /// the core is running and is otherwise cleared. For the active set, the text returned by
    /// ApplyLiveAsync is shown.
    /// </summary>
    private async Task AfterRulesChangedAsync()
    {
        if (_editingRouting == null) return;
        if (_editingRouting.Id != S.ActiveRouting.Id)
        {
            ShowRoutingNotice(S.Core.State == CoreState.Running
                ? "Сохранено. Этот набор сейчас не используется."
                : "");
            return;
        }

        ShowRoutingNotice(await ApplyLiveAsync($"Правила набора «{_editingRouting.Name}»"));
    }

    private void RefreshServers()
    {
        if (ListServers == null) return;
        // _initialising is raised during the rebuild so that handlers checking it, such as
        // SrvFilter_Checked, do not trigger a nested refresh. The previous value is put back at
        // the end, so a call made inside an outer initialisation keeps the flag raised.
        bool wasInit = _initialising;
        _initialising = true;

        var scroll = ScrollServers.VerticalOffset;
        var profiles = S.Profiles.ToList();
        var active = S.ActiveProfile;
        // The navigation badge is blank rather than "0" when there are no servers.
        NavServersCount.Text = profiles.Count > 0 ? profiles.Count.ToString() : "";

        string query = (TxtServerSearch?.Text ?? "").Trim();
        bool favOnly = SrvFilterFav?.IsChecked == true;
        bool filter = query.Length > 0 || favOnly;

        IEnumerable<ProfileItem> shown = profiles;
        if (favOnly) shown = shown.Where(p => p.Favorite);
        // The search matches the remark, the country name derived from the remark, the address,
        // the protocol and the name for the country code. Names are compared culture-aware and
        // case-insensitively, while address and protocol are compared ordinally. Typing part of a
        // country's name therefore finds servers from that country even when their remark does not
        // contain it.
        if (query.Length > 0)
            shown = shown.Where(p =>
                p.Remarks.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                ServerCountry.DisplayName(p.Remarks).Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                p.Address.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.DisplayProtocol.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                ServerCountry.Name(p.CountryCode).Contains(query, StringComparison.CurrentCultureIgnoreCase));

        // Only the filtered profiles reach ServerList.Build, but every subscription is passed,
        // together with the two callbacks that produce each subscription's text lines.
        var groups = ServerList.Build(shown.ToList(), S.Subscriptions.ToList(), active?.Id, BuildSubInfo, BuildSubWarning, favOnly);
        var grouped = ServerGroups.Fold(groups, filter);

        // ItemsSource is cleared first so the list drops its current items before the new groups
        // are bound.
        ListServers.ItemsSource = null;
        ListServers.ItemsSource = grouped;

        // hasAny looks at the unfiltered data, so a search with no hits never brings back the
        // first-run card.
        bool hasAny = profiles.Count > 0 || S.Subscriptions.Count > 0;
        // The first-run card only while there is nothing at all to show.
        EmptyState.Visibility = hasAny ? Visibility.Collapsed : Visibility.Visible;
        ServersToolbar.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        if (SrvHeaderActions != null)
            SrvHeaderActions.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        // The "nothing found" line appears only when data exists but the filters leave no groups.
        // Its text is the search message whenever a query is present; otherwise favourites is the
        // only active filter.
        TxtServersEmpty.Visibility = hasAny && grouped.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtServersEmpty.Text = query.Length > 0
            ? "Ничего не найдено. Попробуйте другое имя, адрес или страну."
            : "В избранном пока пусто — отметьте сервер звездой.";

        RenderServerRow();
        RenderRouteRow();
        RefreshSubSettings();
        SyncTrayMenu();

        // The scroll position is restored at Loaded priority so it runs after the list has laid
        // out the new items; restoring it immediately would use the old extent.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ScrollServers.ScrollToVerticalOffset(scroll)));
        _initialising = wasInit;
    }

    /// <summary>Second line for a subscription in the server list.</summary>
    private string BuildSubInfo(SubscriptionItem s)
    {
        // Parts are joined with " · ", for example "3 сервера · через VPN". An expiry is passed on
        // only while it is still in the future, because a past expiry goes to BuildSubWarning.
        int count = S.Profiles.Count(p => p.SubId == s.Id);
        var parts = new List<string> { Plural(count, "сервер", "сервера", "серверов") };

        string traffic = new LiteVpn.Net.SubInfo(
            0,
            s.TrafficUsed,
            s.TrafficTotal,
            s.ExpiresAt is { } exp && exp >= DateTime.Now ? exp : null).Describe();
        if (traffic.Length > 0) parts.Add(traffic);

        // The update time is left out here while an error is recorded, because the warning line
        // then shows it next to the failure.
        if (!_subErrors.ContainsKey(s.Id) && s.LastUpdate is { } updated)
            parts.Add($"обновлено {updated:dd.MM HH:mm}");

        if (s.UpdateViaProxy) parts.Add("через VPN");

        return string.Join(" · ", parts);
    }

    /// <summary>Line under the subscription row — something is worth attention.</summary>
    private string BuildSubWarning(SubscriptionItem s)
    {
        // Returns an empty string when the subscription has neither expired nor failed. A failure
        // after an earlier success also mentions how old the kept list is.
        var parts = new List<string>();
        if (s.ExpiresAt is { } exp && exp < DateTime.Now)
            parts.Add($"срок истёк {exp:dd.MM.yyyy}");
        if (_subErrors.TryGetValue(s.Id, out string? failure) && failure.Length > 0)
            parts.Add(s.LastUpdate is { } updated
                ? $"не удалось обновить ({failure}), список от {updated:dd.MM}"
                : "не удалось загрузить список: " + failure);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Editing the link hides any inline error left over from a previous attempt.
    /// </summary>
    private void TxtEmptyLink_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (TxtEmptyError != null && TxtEmptyError.Visibility == Visibility.Visible)
        {
            TxtEmptyError.Text = "";
            TxtEmptyError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The inline error is used only while the empty-state card is visible; otherwise the message
    /// falls back to a warning notice.
    /// </summary>
    private void ShowEmptyLinkError(string message)
    {
        if (TxtEmptyError != null && EmptyState.Visibility == Visibility.Visible)
        {
            TxtEmptyError.Text = message;
            TxtEmptyError.Visibility = Visibility.Visible;
            TxtEmptyLink?.Focus();
        }
        else
        {
            ShowNotice(message, style: "warn");
        }
    }

    private void BtnPaste_Click(object sender, RoutedEventArgs e)
    {
        string clip;
        // Reading the clipboard can throw when it is in use, so any exception sends the user to
        // Ctrl+V instead.
        try { clip = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch
        {
            ShowEmptyLinkError("Не удалось прочитать буфер обмена. Вставьте ссылку сочетанием Ctrl+V.");
            return;
        }
        if (string.IsNullOrWhiteSpace(clip))
        {
            ShowEmptyLinkError("Буфер обмена пуст. Скопируйте ссылку vless:// или URL подписки https://…");
            return;
        }
        // Pasting only fills the field, trimmed and with the caret at the end; it does not import.
        TxtEmptyLink.Text = clip.Trim();
        TxtEmptyLink.CaretIndex = TxtEmptyLink.Text.Length;
        TxtEmptyLink.Focus();
    }

    private async void BtnAddServer_Click(object sender, RoutedEventArgs e)
    {
        string? link = PromptWindow.ShowAddLink(this);
        if (string.IsNullOrWhiteSpace(link)) return;
        await ImportTextAsync(link, sender as Button);
    }

    /// <summary>
    /// Text that looks like a URL is fetched as a subscription, and everything else is parsed as
    /// server links. The button is disabled during the fetch and returned to its earlier state in
    /// finally, even if the import throws.
    /// </summary>
    private async Task ImportTextAsync(string text, Button? busyButton, bool fromEmptyCard = false)
    {
        if (LiteVpn.Net.SubscriptionFetcher.LooksLikeUrl(text))
        {
            bool wasEnabled = busyButton?.IsEnabled ?? true;
            if (busyButton != null) busyButton.IsEnabled = false;
            try { await ImportSubscriptionAsync(text.Trim()); }
            finally { if (busyButton != null) busyButton.IsEnabled = wasEnabled; }
            return;
        }

        ImportLinks(text, fromEmptyCard);
    }

    private void TxtServerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Search typing refreshes unconditionally, while the filter checkbox below skips refreshes
        // raised during initialisation.
        if (ListServers != null) RefreshServers();
    }

    private void SrvFilter_Checked(object sender, RoutedEventArgs e)
    {
        if (ListServers != null && !_initialising) RefreshServers();
    }

    private async void BtnEmptyAdd_Click(object sender, RoutedEventArgs e)
    {
        string text = TxtEmptyLink.Text.Trim();
        if (text.Length == 0)
        {
            ShowEmptyLinkError("Вставьте ссылку на подписку (https://…) или на сервер (vless://, vmess://, trojan://, ss://).");
            return;
        }
        await ImportTextAsync(text, sender as Button, fromEmptyCard: true);
        // The add went through — clear the field so Enter cannot import the same link twice.
        if (S.Profiles.Count > 0 || S.Subscriptions.Count > 0)
        {
            TxtEmptyLink.Text = "";
            if (TxtEmptyError != null) TxtEmptyError.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnServerMenu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu just below it on a normal click.
        if (sender is Button b && b.ContextMenu is { } menu)
        {
            menu.PlacementTarget = b;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void MenuServerCountry_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the profile id. A missing id or an unknown profile quietly
        // does nothing.
        if (sender is not MenuItem { Tag: string id }) return;
        var profile = S.Profiles.FirstOrDefault(x => x.Id == id);
        if (profile == null) return;
        var picker = new CountryPickerWindow(CleanProfileName(profile), profile.CountryCode) { Owner = this };
        if (picker.ShowDialog() != true) return;
        profile.Country = picker.SelectedCode;
        S.SaveProfiles();
        RefreshServers();
        UpdateConnectionUi();
    }

    private void MenuServerRename_Click(object sender, RoutedEventArgs e)
    {
        // Cancel or blank input keeps the current remark, and the new remark is stored trimmed.
        if (sender is not MenuItem { Tag: string id }) return;
        var profile = S.Profiles.FirstOrDefault(x => x.Id == id);
        if (profile == null) return;
        string? name = PromptWindow.ShowPrompt(this, "Переименовать сервер", "Имя сервера", profile.Remarks, "Сохранить");
        if (string.IsNullOrWhiteSpace(name)) return;
        profile.Remarks = name.Trim();
        S.SaveProfiles();
        RefreshServers();
        UpdateConnectionUi();
    }

    private async Task ImportSubscriptionAsync(string url, string? subId = null)
    {
        // An existing subscription is matched by id first and then by URL, ignoring case, so
        // re-adding a known URL updates it instead of creating a duplicate.
        var existingSub = S.Subscriptions.FirstOrDefault(s => s.Id == subId)
                          ?? S.Subscriptions.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));

        bool coreRunning = S.Core.State == CoreState.Running && S.Core.LocalPort > 0;
        bool autoDetectedViaProxy = false;
        int? proxyPort = null;
        // A subscription marked to update through the VPN needs a running core with a local port.
        // Without one, an error is recorded against it and the fetch is skipped.
        if (existingSub is { UpdateViaProxy: true })
        {
            if (!coreRunning)
            {
                _subErrors[existingSub.Id] = "нужен включённый VPN";
                RefreshServers();
                ShowNotice("Для этой подписки включено обновление через VPN.",
                    "Сначала подключитесь к любому серверу, затем нажмите «Обновить».",
                    "Подключение", () => TabConnect.IsChecked = true,
                    style: "warn");
                return;
            }
            proxyPort = S.Core.LocalPort;
        }

        var result = await LiteVpn.Net.SubscriptionFetcher.FetchAsync(url, false, proxyPort);
        // A new subscription that fails directly with an error other than a certificate error is
        // retried once through the local proxy while the core runs. If the retry succeeds or hits
        // a certificate error, its result is kept, and a subscription created from it later starts
        // with UpdateViaProxy set.
        if (existingSub == null && result.Error != null && !result.CertificateError && coreRunning)
        {
            var retry = await LiteVpn.Net.SubscriptionFetcher.FetchAsync(url, false, S.Core.LocalPort);
            if (retry.Error == null || retry.CertificateError)
            {
                result = retry;
                proxyPort = S.Core.LocalPort;
                autoDetectedViaProxy = true;
            }
        }
        // A certificate failure needs explicit consent before the fetch is repeated with
        // certificate errors ignored over the same route. Declining leaves everything unchanged.
        if (result.CertificateError)
        {
            if (!PromptWindow.ShowConfirm(this,
                    "Сертификат сервера подписки не прошёл проверку",
                    "Так обычно бывает, когда панель открывается по IP-адресу, а не по домену.\n\n" +
                    "По этой ссылке приходят данные ваших серверов. Если сеть небезопасна, их теоретически можно подменить.\n\n" +
                    "Загрузить подписку всё равно?",
                    "Загрузить всё равно", destructive: true))
                return;
            result = await LiteVpn.Net.SubscriptionFetcher.FetchAsync(url, ignoreCertificateErrors: true, proxyPort: proxyPort);
        }
        if (result.Error != null)
        {
            S.Log.App(LogLevel.Error, $"Подписка {TryHost(url)}: {result.Error}");
            if (existingSub != null) { _subErrors[existingSub.Id] = result.Error; RefreshServers(); }
            // The hint depends on how the request went: through the proxy, for a known
            // subscription that could be switched to VPN updates, or for a new link.
            string hint = proxyPort != null
                ? "Запрос шёл через VPN."
                : existingSub != null
                    ? "Если сервер подписки заблокирован, включите для неё «Обновлять через VPN» в настройках."
                    : "Проверьте ссылку. Если адрес подписки заблокирован, сначала подключитесь к VPN.";
            ShowNotice("Не удалось загрузить подписку: " + result.Error, hint, style: "warn");
            return;
        }

        var parsed = LiteVpn.Net.LinkParser.ParseMany(result.Body);
        if (parsed.Profiles.Count == 0)
        {
            S.Log.App(LogLevel.Warning, $"Подписка {TryHost(url)}: получено {result.Body.Length} символов, ссылок не найдено.");
            if (existingSub != null) { _subErrors[existingSub.Id] = "в ответе нет ссылок"; RefreshServers(); }
            ShowNotice("Подписка загрузилась, но ссылок в ней не найдено.",
                "Возможно, панель отдаёт формат Clash или sing-box — «Луч» читает список ссылок (в том числе base64).",
                style: "warn");
            return;
        }

        // The subscription may have been deleted during the awaits above. In that case the fetched
        // list is thrown away instead of bringing the subscription back.
        if (subId != null && !S.Subscriptions.Any(s => s.Id == subId))
        {
            S.Log.App(LogLevel.Info, $"Подписка {TryHost(url)} удалена, пока шла загрузка — результат отброшен.");
            return;
        }

        // The subscription is looked up again after the awaits. A new one is created only here,
        // after a successful parse, so a failed new URL leaves nothing stored.
        var sub = S.Subscriptions.FirstOrDefault(s => s.Id == subId)
                  ?? S.Subscriptions.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
        if (sub == null) { sub = new SubscriptionItem { Url = url, UpdateViaProxy = autoDetectedViaProxy }; S.Subscriptions.Add(sub); }
        _subErrors.Remove(sub.Id);

        sub.Remarks = TryHost(url);
        sub.LastUpdate = DateTime.Now;
        // Used traffic is upload plus download. Without info, used becomes 0 and the total and
        // expiry become null, replacing earlier values.
        sub.TrafficUsed = (result.Info?.Upload ?? 0) + (result.Info?.Download ?? 0);
        sub.TrafficTotal = result.Info?.Total;
        sub.ExpiresAt = result.Info?.Expire;

        // All servers of this subscription are replaced. The active id is captured first so the
        // active server can be found again after the swap.
        var existing = S.Profiles.Where(p => p.SubId == sub.Id).ToList();
        string activeWas = S.Settings.ActiveProfileId;
        foreach (var old in existing) S.Profiles.Remove(old);

        // Carry identity across the update, then find the active server again in the new list.
        ServerList.CarryIdentity(existing, parsed.Profiles);
        foreach (var p in parsed.Profiles) { p.SubId = sub.Id; S.Profiles.Add(p); }
        // When the active id has disappeared, ServerList.Same looks for the matching server in the
        // new list. Failing that, the first profile in the store is chosen, or an empty id if the
        // store is empty.
        if (S.Profiles.All(p => p.Id != activeWas))
        {
            var wasActive = existing.FirstOrDefault(p => p.Id == activeWas);
            var sameServer = wasActive == null
                ? null
                : ServerList.Same(parsed.Profiles, wasActive);
            S.Settings.ActiveProfileId = sameServer?.Id ?? S.Profiles.FirstOrDefault()?.Id ?? "";
        }

        S.SaveProfiles(); S.SaveSubscriptions(); S.SaveSettings();
        RefreshServers();
        UpdateConnectionUi();

        string traffic = result.Info is { } i ? i.Describe() : "";
        ShowNotice($"Подписка {sub.Remarks} обновлена: {Plural(parsed.Profiles.Count, "сервер", "сервера", "серверов")}.",
                   traffic.Length > 0 ? traffic : null);

        // Runs only after profiles, subscriptions and settings are saved and the views are
        // redrawn.
        await ReconcileLiveAsync();
    }

    private static string TryHost(string url)
    {
        // Returns the host of an absolute URL; anything that does not parse is returned unchanged.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? u) ? u.Host : url;
    }

    private async void BtnSubUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var sub = S.Subscriptions.FirstOrDefault(s => s.Id == id);
        if (sub == null) return;
        ((UIElement)sender).IsEnabled = false;
        try { await ImportSubscriptionAsync(sub.Url, sub.Id); }
        finally { ((UIElement)sender).IsEnabled = true; }
    }
}
