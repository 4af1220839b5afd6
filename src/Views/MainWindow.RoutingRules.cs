/*
 * Drives the routing-rules page of the main window. It shows the set being edited,
 * _editingRouting, in one of two ways: as a full list of rules, or as a simplified view of site
 * entries and category lists. It also handles adding, editing, moving, deleting and quick-adding
 * rules or entries. The last rule of a set is treated as the fallback: it is kept out of the user
 * list, shown on its own card, and new or moved rules never go past it. Handlers that change rules
 * mutate the set, call S.SaveRoutings, rebuild the view with RefreshRules, then await
 * AfterRulesChangedAsync (or ApplyLiveAsync when deleting from the active set). A notice strip
 * picks its colours from its own text and hides non-warning messages after eight seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Отображает редактируемый набор и прячет fallback-правило из пользовательского списка.</summary>
        private void RefreshRules()
        {
            // The rows are cleared before the null check, so the list is empty when nothing is
            // being edited.
            _ruleRows.Clear();
            if (_editingRouting == null) return;

            // From here on, the code treats the last rule as the fallback. userCount counts every
            // rule before it, so a set of 5 rules has 4 user rules, at indices 0 to 3.
            var fallback = EnsureFallbackRule(_editingRouting);
            int userCount = _editingRouting.Rules.Count - 1;
            string subtitle = ConcisePresetSubtitle(_editingRouting);
            TxtRoutingDesc.Text = subtitle;
            // The full description goes in a tooltip only when it is longer than the short
            // subtitle. When it adds nothing, there is no tooltip.
            TxtRoutingDesc.ToolTip = _editingRouting.Description.Length > subtitle.Length ? _editingRouting.Description : null;

            SyncQuickActionDefault(_editingRouting, fallback);

            UpdateRoutingModeHint();

            // Встроенные наборы — заводские пресеты: их нельзя ни переименовать,
            // ни удалить.
            if (MenuRenameSet != null)
            {
                MenuRenameSet.IsEnabled = !_editingRouting.IsBuiltIn;
                MenuRenameSet.ToolTip = _editingRouting.IsBuiltIn ? "Встроенный набор нельзя переименовать — дублируйте его, чтобы создать свой" : null;
            }
            // Restore is offered only for built-in sets, and is enabled only when
            // AppState.IsRestorable says so.
            MenuRestore.Visibility = _editingRouting.IsBuiltIn ? Visibility.Visible : Visibility.Collapsed;
            MenuRestore.IsEnabled = AppState.IsRestorable(_editingRouting);
            // A set cannot be deleted if it is built-in or if it is the last set left.
            MenuDeleteSet.IsEnabled = !_editingRouting.IsBuiltIn && S.Routings.Count > 1;
            MenuDeleteSet.ToolTip = _editingRouting.IsBuiltIn ? "Встроенный набор нельзя удалить" : null;

            // Both views filter by the trimmed search text. An empty query shows everything.
            string query = (TxtRuleSearch?.Text ?? "").Trim();
            bool whitelist = S.Settings.Mode.UsesJoiner();
            bool advanced = S.Settings.RoutingAdvancedView;
            int allRules = _editingRouting.Rules.Count;
            // Disabled rules are counted among the user rules only, so a disabled fallback would
            // not be counted.
            int disabled = _editingRouting.Rules.Take(userCount).Count(r => !r.Enabled);
            if (advanced)
            {
                // Each row keeps its real index i, even when the filter skips rows. Menu items
                // carry that index back to the rule handlers through Tag.
                for (int i = 0; i < userCount; i++)
                {
                    // The two flags are i > 0 and i < userCount - 1. With 3 user rules, row 0 gets
                    // false/true, row 1 gets true/true and row 2 gets true/false.
                    var row = new RuleRow(_editingRouting.Rules[i], i,
                        i > 0, i < userCount - 1, whitelist, TagLabel);
                    if (query.Length == 0 || row.Matches(query)) _ruleRows.Add(row);
                }

                // While searching, the label shows how many rows matched and, after "из", the
                // total rule count. Otherwise it shows the total, plus the number of disabled
                // rules when there are any.
                TxtRuleCount.Text = query.Length > 0
                    ? $"{Plural(_ruleRows.Count, "правило", "правила", "правил")} из {allRules}"
                    : Plural(allRules, "правило", "правила", "правил") +
                      (disabled > 0 ? $" · {disabled} выкл." : "");
                if (TxtRulesEmpty != null)
                {
                    // The empty-state text depends on the cause: a search that found nothing, or a
                    // set with no user rules.
                    TxtRulesEmpty.Text = query.Length > 0
                        ? "Ничего не найдено. Попробуйте другой запрос."
                        : "Пока нет правил. Добавьте первое — остальной трафик пойдёт по пути ниже.";
                    TxtRulesEmpty.Visibility = _ruleRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                // In the simple view, the count is the number of site entries plus category lists
                // shown, not the number of rules.
                int shown = RenderSimpleRouting(_editingRouting, query);
                TxtRuleCount.Text = query.Length > 0
                    ? $"Найдено: {shown}"
                    : Plural(allRules, "правило", "правила", "правил") +
                      (disabled > 0 ? $" · {disabled} выкл." : "");
            }

            // The fallback card, the view toggle and the route row are redrawn on every refresh,
            // whichever view is active.
            RenderFallbackCard(_editingRouting, fallback);
            SyncRoutingViewToggle();
            RenderRouteRow();
        }

        /// <summary>Упрощённый вид маршрутизации: готовые строки вместо списка правил.</summary>
        private int RenderSimpleRouting(RoutingProfile profile, string query)
        {
            // If the simple-view lists are not yet available, the method draws nothing and reports
            // 0 shown.
            if (ListSimpleDirect == null || ListSimpleCategories == null) return 0;

            // The snapshot sorts the set's entries into direct, proxy and block site lists plus
            // categories, already filtered by the query. The rest of the method only binds and
            // shows or hides cards.
            var snapshot = RoutingSimpleView.Build(profile, TagLabel, query);
            bool hasDirect = snapshot.DirectSites.Count > 0;
            bool hasProxy = snapshot.ProxySites.Count > 0;
            bool hasBlock = snapshot.BlockSites.Count > 0;
            // siteCount covers all three site lists. It controls the total label, the empty
            // message and the return value.
            int siteCount = snapshot.DirectSites.Count + snapshot.ProxySites.Count + snapshot.BlockSites.Count;

            ListSimpleDirect.ItemsSource = snapshot.DirectSites;
            CardSimpleDirect.Visibility = hasDirect ? Visibility.Visible : Visibility.Collapsed;
            TxtSimpleDirectCount.Text = hasDirect ? Plural(snapshot.DirectSites.Count, "адрес", "адреса", "адресов") : "";
            ListSimpleProxy.ItemsSource = snapshot.ProxySites;
            CardSimpleProxy.Visibility = hasProxy ? Visibility.Visible : Visibility.Collapsed;
            // The separator before the proxy card is shown only when a direct card sits above it.
            if (BorderSimpleProxySep != null)
                BorderSimpleProxySep.Visibility = (hasDirect && hasProxy) ? Visibility.Visible : Visibility.Collapsed;
            TxtSimpleProxyCount.Text = hasProxy ? Plural(snapshot.ProxySites.Count, "адрес", "адреса", "адресов") : "";
            ListSimpleBlock.ItemsSource = snapshot.BlockSites;
            CardSimpleBlock.Visibility = hasBlock ? Visibility.Visible : Visibility.Collapsed;
            // The separator before the block card is shown when a block card exists and at least
            // one card sits above it. With only direct and block entries, this separator is shown
            // and the proxy separator is not.
            if (BorderSimpleBlockSep != null)
                BorderSimpleBlockSep.Visibility = (hasDirect || hasProxy) && hasBlock ? Visibility.Visible : Visibility.Collapsed;
            TxtSimpleBlockCount.Text = hasBlock ? Plural(snapshot.BlockSites.Count, "адрес", "адреса", "адресов") : "";
            if (CardSimpleSites != null)
                CardSimpleSites.Visibility = siteCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TxtSimpleSitesTotal != null)
                TxtSimpleSitesTotal.Text = siteCount > 0
                    ? Plural(siteCount, "запись", "записи", "записей")
                    : "";
            // The empty message is suppressed while a quick-add hint is on screen, so the two
            // texts never stack.
            bool hintVisible = TxtQuickSiteHint?.Visibility == Visibility.Visible &&
                               !string.IsNullOrWhiteSpace(TxtQuickSiteHint.Text);
            TxtSimpleDirectEmpty.Visibility = siteCount == 0 && query.Length == 0 && !hintVisible
                ? Visibility.Visible : Visibility.Collapsed;

            ListSimpleCategories.ItemsSource = snapshot.Categories;
            CardSimpleCategories.Visibility = snapshot.Categories.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TxtSimpleCategoriesCount != null)
                TxtSimpleCategoriesCount.Text = snapshot.Categories.Count > 0
                    ? Plural(snapshot.Categories.Count, "список", "списка", "списков")
                    : "";
            // The "nothing found" message appears only during a search where neither sites nor
            // categories matched.
            if (TxtSimpleSearchEmpty != null)
                TxtSimpleSearchEmpty.Visibility = query.Length > 0 && siteCount == 0 && snapshot.Categories.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            // Подсказка v1.x: ненадёжные .ru, процессы и разрозненные списки в наборе.
            if (CardRoutingRepair != null)
            {
                // The repair card appears if the ru-bypass fix is needed or apps can be moved.
                // Consolidating lists shows it only while the user has not dismissed that
                // suggestion.
                var plan = V1Migration.Analyze(S, profile);
                if (plan != null && (plan.NeedsRuBypassFix ||
                                     plan.CanMigrateApps ||
                                     (!S.Settings.V1MigrationDismissed && plan.CanConsolidateDomains)))
                {
                    // When both main problems are present, they get one combined message.
                    // Otherwise the branches are checked in order: the ru fix, then moving apps,
                    // then merging lists.
                    if (plan.NeedsRuBypassFix && plan.CanMigrateApps)
                    {
                        TxtRoutingRepairTitle.Text = "Можно починить обход .ru и перенести программы в «Приложения»";
                        // The body names every process rule that would move, using each rule's
                        // remarks, joined by commas.
                        TxtRoutingRepairBody.Text = $"Сейчас в «{profile.Name}» сайты .ru не обходят VPN автоматически, а правила программ ({string.Join(", ", plan.ProcessRulesToMove.Select(p => p.RuleRemarks))}) лежат в маршрутах.";
                        BtnRoutingRepair.Content = "Настроить…";
                    }
                    else if (plan.NeedsRuBypassFix)
                    {
                        TxtRoutingRepairTitle.Text = "Сайты .ru сейчас не обходят VPN автоматически";
                        TxtRoutingRepairBody.Text = "В этом наборе нет общего списка РФ или стоит стратегия AsIs — поэтому .ru-сайты приходилось вписывать вручную.";
                        BtnRoutingRepair.Content = "Починить…";
                    }
                    else if (plan.CanMigrateApps)
                    {
                        TxtRoutingRepairTitle.Text = "В этом наборе есть правила для программ";
                        TxtRoutingRepairBody.Text = "Правила (" + string.Join(", ", plan.ProcessRulesToMove.Select(p => p.RuleRemarks)) + ") удобнее перенести в отдельный раздел «Приложения».";
                        BtnRoutingRepair.Content = "Перенести…";
                    }
                    else
                    {
                        TxtRoutingRepairTitle.Text = "Списки сайтов можно объединить и очистить от дублей";
                        // At most four fragmented list names are listed, so the text stays short.
                        TxtRoutingRepairBody.Text = "Найдены разрозненные списки (" + string.Join(", ", plan.FragmentedRuleNames.Take(4)) + ").";
                        BtnRoutingRepair.Content = "Объединить…";
                    }
                    CardRoutingRepair.Visibility = Visibility.Visible;
                }
                else CardRoutingRepair.Visibility = Visibility.Collapsed;
            }

            // Site entries and category lists are added together. For example, 3 direct, 1 block
            // and 2 categories return 6.
            return siteCount + snapshot.Categories.Count;
        }

        private void TxtQuickSite_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter is marked handled and routed to the same code as the add button, so pressing
            // Enter and clicking behave identically.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                BtnQuickAddSite_Click(sender, e);
            }
        }

        private async void BtnQuickAddSite_Click(object sender, RoutedEventArgs e)
        {
            if (_editingRouting == null || TxtQuickSite == null || CmbQuickAction == null) return;
            string input = (TxtQuickSite.Text ?? "").Trim();
            // With nothing selected in the action combo, the entry is added as "direct".
            string tag = (CmbQuickAction.SelectedItem as FallbackChoice)?.Tag ?? "direct";

            // QuickAdd parses the input and changes the set itself. The result reports whether
            // something was added, plus a message for the user.
            var result = RoutingSimpleView.QuickAdd(_editingRouting, input, tag);
            if (TxtQuickSiteHint != null)
            {
                TxtQuickSiteHint.Text = result.Message;
                // The colour is set by resource reference, so it follows theme changes: green
                // resource for success, alert resource for rejection.
                TxtQuickSiteHint.SetResourceReference(TextBlock.ForegroundProperty,
                    result.Added ? "B.Ok" : "B.Alert");
                bool show = !string.IsNullOrWhiteSpace(result.Message);
                TxtQuickSiteHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                // When a hint is shown, the simple view's empty message is hidden so both do not
                // show at once.
                if (show && TxtSimpleDirectEmpty != null)
                    TxtSimpleDirectEmpty.Visibility = Visibility.Collapsed;
            }
            // On failure, the text box keeps the input so the user can correct it. Nothing is
            // saved.
            if (!result.Added) return;

            TxtQuickSite.Text = "";
            S.SaveRoutings();
            RefreshRules();
            await AfterRulesChangedAsync();
        }

        private async void BtnSimpleChipRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_editingRouting == null) return;
            // The chip to remove comes from the clicked element's Tag. Clicks from elements
            // without a chip are ignored.
            var chip = (sender as FrameworkElement)?.Tag as RoutingSimpleView.EntryChip;
            if (chip == null) return;

            // If RemoveEntry reports false, nothing changed, so there is no hint, save or refresh.
            if (!RoutingSimpleView.RemoveEntry(_editingRouting, chip)) return;

            if (TxtQuickSiteHint != null)
            {
                TxtQuickSiteHint.Text = "Удалено «" + chip.DisplayText + "».";
                // The confirmation uses the muted colour, unlike the success or alert colours used
                // by quick-add.
                TxtQuickSiteHint.SetResourceReference(TextBlock.ForegroundProperty, "B.TextMuted");
                TxtQuickSiteHint.Visibility = Visibility.Visible;
            }
            S.SaveRoutings();
            RefreshRules();
            await AfterRulesChangedAsync();
        }

        /// <summary>Отдельная карточка «иначе»: человеческий заголовок и выбор маршрута.</summary>
        private void RenderFallbackCard(RoutingProfile profile, RoutingRuleItem fallback)
        {
            // The title and the route picker are filled only when both controls exist.
            if (TxtFallbackTitle == null || CmbFallbackDest == null) return;

            TxtFallbackTitle.Text = FallbackTitle(profile, fallback);

            // Three general routes come first. Then there is one entry per server profile, tagged
            // with that server's outbound tag.
            var items = new List<FallbackChoice>
            {
                new FallbackChoice("proxy", "Через VPN — текущий сервер"),
                new FallbackChoice("direct", "Напрямую, мимо VPN"),
                new FallbackChoice("block", "Блокировать")
            };

            foreach (var server in S.Profiles)
            {
                var tag = OutboundTags.ForServer(server.Id);
                string name = CleanProfileName(server);
                string country = ServerCountry.Name(server.CountryCode);
                // The country is appended only when it is known and not already part of the name,
                // ignoring case. For example, "Fast" in "Germany" becomes "Сервер: Fast
                // (Germany)", while "Germany 1" stays "Сервер: Germany 1".
                string composed = country.Length > 0 && !name.Contains(country, StringComparison.CurrentCultureIgnoreCase)
                    ? $"Сервер: {name} ({country})"
                    : "Сервер: " + name;
                items.Add(new FallbackChoice(tag, composed));
            }

            // If the current fallback tag matches no entry (for example, its server is gone), it
            // is added with its TagLabel text so the combo can still show the current value.
            if (items.All(o => o.Tag != fallback.OutboundTag))
                items.Add(new FallbackChoice(fallback.OutboundTag, TagLabel(fallback.OutboundTag)));

            // This flag makes the SelectionChanged handler ignore the selection changes caused by
            // rebinding. Otherwise every redraw would save the fallback again.
            _fallbackInitialising = true;
            CmbFallbackDest.ItemsSource = items;
            // items always has at least three entries, so items[0] is a valid default when nothing
            // matches.
            CmbFallbackDest.SelectedItem = items.FirstOrDefault(o => o.Tag == fallback.OutboundTag) ?? items[0];
            _fallbackInitialising = false;
        }

        /// <summary>Выбор назначения общего правила: сохраняет тег и обновляет его заголовок.</summary>
        private async void CmbFallbackDest_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes caused by redrawing, by window start-up, or made with no set being edited
            // are ignored.
            if (_fallbackInitialising || _initialising || _editingRouting == null) return;
            if (!(CmbFallbackDest.SelectedItem is FallbackChoice choice)) return;

            var fallback = EnsureFallbackRule(_editingRouting);
            // Selecting the route that is already set does nothing. This avoids a redundant save
            // and redraw.
            if (fallback.OutboundTag == choice.Tag) return;

            fallback.OutboundTag = choice.Tag;
            // The fallback's remarks are regenerated from the title so they follow the chosen
            // route. The old remark is dropped first: FallbackTitle would hand it back unchanged.
            fallback.Remarks = "";
            fallback.Remarks = FallbackTitle(_editingRouting, fallback);
            S.SaveRoutings();
            RefreshRules();
            await AfterRulesChangedAsync();
        }

        /// <summary>Предупреждение о режиме «Списки» рядом с переключателем режимов.</summary>
        private void UpdateRoutingModeHint()
        {
            var mode = S.Settings.Mode;
            if (BadgeRoutingModeWarn != null)
            {
                // The badge appears only in Whitelist mode. In every other mode it is hidden and
                // has no tooltip.
                bool warn = mode == RunMode.Whitelist;
                // Бейдж короче подсказки — полный смысл виден при наведении.
                BadgeRoutingModeWarn.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
                BadgeRoutingModeWarn.ToolTip = warn
                    ? "В режиме «Списки» весь трафик «Через VPN» идёт внутри видеозвонка. Правила на конкретный сервер ведут мимо звонка и могут быть недоступны."
                    : null;
            }
            if (TxtRoutingModeChip != null)
            {
                TxtRoutingModeChip.Text = mode == RunMode.Whitelist ? "СПИСКИ · ЗВОНОК" : "";
            }
            // The longer hint text is cleared on every call. The badge and the chip carry the
            // message instead.
            if (TxtRoutingModeHint != null) TxtRoutingModeHint.Text = "";
        }

        /// <summary>Полоска уведомлений сама решает свой цвет по тексту: «Ядро не…»
        /// и ошибки — предупреждение; остальное через несколько секунд скрывается.</summary>
        private void TxtRoutingNotice_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The handler reacts to the notice strip being resized, which happens as its text
            // changes, and does nothing until all three parts exist.
            if (TxtRoutingNotice == null || BorderRoutingNotice == null || DotRoutingNotice == null) return;

            string text = (TxtRoutingNotice.Text ?? "").Trim();
            // An empty notice has nothing to hide, so any pending auto-hide is cancelled.
            if (text.Length == 0)
            {
                _routingNoticeTimer?.Stop();
                return;
            }

            // A notice is a warning when it starts with "Ядро не" or "Не ", or contains "ошибк" or
            // "не удалось", ignoring case. For example, "Не удалось применить" matches two of
            // these tests.
            bool warning = text.StartsWith("Ядро не", StringComparison.OrdinalIgnoreCase)
                           || text.StartsWith("Не ", StringComparison.OrdinalIgnoreCase)
                           || text.Contains("ошибк", StringComparison.OrdinalIgnoreCase)
                           || text.Contains("не удалось", StringComparison.OrdinalIgnoreCase);

            BorderRoutingNotice.SetResourceReference(Border.BackgroundProperty, warning ? "B.AlertSoft" : "B.Surface");
            BorderRoutingNotice.SetResourceReference(Border.BorderBrushProperty, warning ? "B.Alert" : "B.Border");
            DotRoutingNotice.SetResourceReference(Shape.FillProperty, warning ? "B.Alert" : "B.Ok");
            TxtRoutingNotice.SetResourceReference(TextBlock.ForegroundProperty, warning ? "B.Alert" : "B.TextMuted");

            // Auto-hide applies only to non-warning notices outside test mode. Warnings stay until
            // they are closed.
            if (!App.IsTestMode && !warning)
            {
                if (_routingNoticeTimer == null)
                {
                    // The timer is created once and reused. Its Tick stops it, so each start fires
                    // just once.
                    _routingNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                    _routingNoticeTimer.Tick += (_, _) =>
                    {
                        _routingNoticeTimer.Stop();
                        if (TxtRoutingNotice != null)
                        {
                            TxtRoutingNotice.Text = "";
                            TxtRoutingNotice.Visibility = Visibility.Collapsed;
                        }
                    };
                }
                // Stopping before starting restarts the countdown, so every new notice gets a full
                // eight seconds.
                _routingNoticeTimer.Stop();
                _routingNoticeTimer.Start();
            }
            else
            {
                _routingNoticeTimer?.Stop();
            }
        }

        private void BtnRoutingNoticeClose_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer first prevents a pending tick from firing after the strip is
            // closed.
            _routingNoticeTimer?.Stop();
            if (TxtRoutingNotice != null)
            {
                TxtRoutingNotice.Text = "";
                TxtRoutingNotice.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnRuleMore_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the button's DataContext. The menu is built fresh on each click,
            // so its enabled states match the row's current position.
            if (!(sender is Button button) || !(button.DataContext is RuleRow row)) return;

            var menu = Flyout(button);
            var up = FlyoutItem("Выше", BtnRuleUp_Click, row.CanMoveUp);
            // Each item carries the rule's index in the set through Tag, which RuleIndex reads
            // back in the move and delete handlers.
            up.Tag = row.Index;
            menu.Items.Add(up);
            var down = FlyoutItem("Ниже", BtnRuleDown_Click, row.CanMoveDown);
            down.Tag = row.Index;
            menu.Items.Add(down);
            menu.Items.Add(FlyoutSeparator());
            var del = new MenuItem { Header = "Удалить правило", Style = (Style)FindResource("Menu.ItemDanger"), Tag = row.Index };
            del.Click += BtnRuleDelete_Click;
            menu.Items.Add(del);
            menu.IsOpen = true;
        }

        private void TxtRuleSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke redraws through RefreshRules. Until ListRules exists, the refresh is
            // skipped.
            if (ListRules != null) RefreshRules();
        }

        // ---------- Правила набора ----------
        /// <summary>Индекс правила достаётся из Tag, который кладёт само правило:
        /// после фильтра по тексту номер строки в ListView не совпадает с номером в наборе.</summary>
        private static bool RuleIndex(object sender, out int index)
        {
            // Any sender without an int Tag yields -1, and the method returns false.
            index = sender is FrameworkElement el && el.Tag is int i ? i : -1;
            return index >= 0;
        }

        private string TagLabel(string tag)
        {
            // Non-server tags get their label from OutboundTags.Label. Server tags are looked up
            // among the current profiles by id.
            if (!OutboundTags.IsServer(tag)) return OutboundTags.Label(tag);
            string id = OutboundTags.ServerId(tag);
            var profile = S.Profiles.FirstOrDefault(p => p.Id == id);
            // A server tag whose profile no longer exists gets the "Сервер удалён → основной"
            // label instead of a name.
            return profile != null ? "Через «" + CleanProfileName(profile) + "»" : "Сервер удалён → основной";
        }

        // ---------- Выбор набора ----------
        /// <summary>Меню действий с текущим набором: открывается под кнопкой.</summary>
        private void BtnSetActions_Click(object sender, RoutedEventArgs e)
        {
            var menu = BtnSetActions.ContextMenu;
            if (menu == null) return;
            // The menu is anchored below the button, with a 4-pixel gap.
            menu.PlacementTarget = BtnSetActions;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.HorizontalOffset = 0;
            menu.VerticalOffset = 4;
            menu.IsOpen = true;
        }

        private async void CmbRoutingEdit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes during window start-up are ignored, so loading does not switch or
            // apply a set.
            if (_initialising) return;
            if (!(CmbRoutingEdit.SelectedItem is RoutingProfile p)) return;
            // The view is redrawn for the chosen set before awaiting, then its id is passed to
            // ApplyRoutingAsync.
            _editingRouting = p;
            RefreshRules();
            await ApplyRoutingAsync(p.Id);
        }

        private async void BtnRuleAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_editingRouting == null) return;
            var rule = new RoutingRuleItem { Remarks = "Новое правило" };
            // The rule is added only if the editor dialog returns true. Cancelling leaves the set
            // untouched.
            if (new RuleEditorWindow(rule) { Owner = this }.ShowDialog() != true) return;

            EnsureFallbackRule(_editingRouting);
            // The new rule goes just before the last rule. With 3 user rules plus the fallback, it
            // is inserted at 3 and the fallback moves to 4. Math.Max keeps the index at 0 for an
            // empty list.
            int fallbackIndex = Math.Max(0, _editingRouting.Rules.Count - 1);
            _editingRouting.Rules.Insert(fallbackIndex, rule);
            S.SaveRoutings();
            RefreshRules();
            await AfterRulesChangedAsync();
        }

        private async void BtnRuleEdit_Click(object sender, RoutedEventArgs e)
        {
            if (!RuleIndex(sender, out int i) || _editingRouting == null) return;
            // Indices beyond the list and catch-all rules are not editable here. The fallback has
            // its own card.
            if (i >= _editingRouting.Rules.Count || _editingRouting.Rules[i].IsCatchAll) return;
            // The dialog works on a clone, so cancelling leaves the stored rule as it was. The
            // edited copy replaces it only on success.
            var rule = _editingRouting.Rules[i].Clone();
            if (new RuleEditorWindow(rule) { Owner = this }.ShowDialog() != true) return;
            _editingRouting.Rules[i] = rule;
            S.SaveRoutings(); RefreshRules();
            await AfterRulesChangedAsync();
        }

        private async void BtnRuleDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!RuleIndex(sender, out int i) || _editingRouting == null) return;
            if (i >= _editingRouting.Rules.Count || _editingRouting.Rules[i].IsCatchAll) return;
            // The set and the removed rule are captured so the undo action restores them to the
            // right set, even if another set is being edited by then.
            var profile = _editingRouting;
            var removed = profile.Rules[i];
            string ruleTitle = string.IsNullOrWhiteSpace(removed.Remarks) ? "правило" : "«" + removed.Remarks + "»";
            profile.Rules.RemoveAt(i); S.SaveRoutings(); RefreshRules();
            // Only the active set is applied live. For any other set, the notice just confirms the
            // removal.
            string change = profile.Id == S.ActiveRouting.Id
                ? await ApplyLiveAsync("Удалено правило " + ruleTitle)
                : "Правило " + ruleTitle + " удалено.";
            // The plain "Сохранено." reply from ApplyLiveAsync is replaced with a message naming
            // the deleted rule.
            ShowRoutingNotice(change == "Сохранено." ? "Правило " + ruleTitle + " удалено." : change,
                "Вернуть", async () =>
                {
                    // On undo, the rule goes back to its old index, capped at the position just
                    // before the last rule. If index 5 was removed and the set now has 4 rules, it
                    // returns at index 3.
                    int pos = Math.Max(0, profile.Rules.Count - 1);
                    profile.Rules.Insert(Math.Clamp(i, 0, pos), removed);
                    S.SaveRoutings();
                    // The view is redrawn only if the restored set is still the one being edited,
                    // and re-applied only if it is still active.
                    if (_editingRouting == profile) RefreshRules();
                    if (profile.Id == S.ActiveRouting.Id)
                        ShowRoutingNotice(await ApplyLiveAsync("Возвращено правило " + ruleTitle));
                });
        }

        private async void BtnRuleUp_Click(object sender, RoutedEventArgs e) => await MoveRuleAsync(sender, -1);
        private async void BtnRuleDown_Click(object sender, RoutedEventArgs e) => await MoveRuleAsync(sender, 1);

        private async Task MoveRuleAsync(object sender, int delta)
        {
            if (!RuleIndex(sender, out int index) || _editingRouting == null) return;

            EnsureFallbackRule(_editingRouting);
            // Both the source and the target must lie within the user rules. With 3 user rules,
            // moving index 2 down gives target 3 and is rejected, so the fallback never moves.
            int userCount = _editingRouting.Rules.Count - 1;
            int target = index + delta;
            if (index < 0 || index >= userCount || target < 0 || target >= userCount) return;

            (_editingRouting.Rules[index], _editingRouting.Rules[target]) =
                (_editingRouting.Rules[target], _editingRouting.Rules[index]);
            S.SaveRoutings();
            RefreshRules();
            await AfterRulesChangedAsync();
        }

        private async void BtnRoutingNew_Click(object sender, RoutedEventArgs e)
        {
            // An empty or blank name from the prompt cancels creation.
            string name = PromptWindow.ShowPrompt(this, "Новый пустой набор", "Название набора", "Новый набор", "Создать");
            if (string.IsNullOrWhiteSpace(name)) return;

            // A new set starts with a single rule sending every port, 0 to 65535, through the VPN,
            // using the IPIfNonMatch domain strategy.
            var created = new RoutingProfile
            {
                Name = name.Trim(),
                Description = "Ваш набор. Встроенные наборы остаются как были.",
                DomainStrategy = "IPIfNonMatch",
                IsBuiltIn = false,
                Rules = new List<RoutingRuleItem>
                {
                    new RoutingRuleItem { Remarks = "Всё остальное — через VPN", OutboundTag = "proxy", Port = "0-65535", Enabled = true },
                }
            };
            S.Routings.Add(created);
            S.SaveRoutings();

            // The new set becomes both the edited set and the applied set. The editor and the
            // server list are then redrawn to reflect it.
            _editingRouting = created;
            await ApplyRoutingAsync(created.Id);
            RefreshRoutingEditor();
            RefreshServers();
            ShowNotice("Создан набор «" + created.Name + "».", null, null, null, "ok");
        }

        private async void BtnRoutingClone_Click(object sender, RoutedEventArgs e)
        {
            if (_editingRouting == null) return;

            // The copy gets a name with a " (копия)" suffix and a description naming the source
            // set, then is saved, applied and opened for editing, just like a new set.
            var copy = _editingRouting.Clone();
            copy.Name = _editingRouting.Name + " (копия)";
            copy.Description = "Изменяемая копия набора «" + _editingRouting.Name + "».";
            S.Routings.Add(copy);
            S.SaveRoutings();

            _editingRouting = copy;
            await ApplyRoutingAsync(copy.Id);
            RefreshRoutingEditor();
            RefreshServers();
            ShowNotice("Создана копия «" + copy.Name + "».", null, null, null, "ok");
        }
    }
}
