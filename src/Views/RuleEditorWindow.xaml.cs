/*
 * A WPF dialog that edits one routing rule in place. The constructor builds the server, network
 * and domain-kind option lists, then calls Load, which copies the rule into controls and three row
 * collections while _loading is set. Typed input, the geo picker and the remove buttons change
 * those collections, and their CollectionChanged events drive RefreshSectionsAndSummary.
 * BtnSave_Click commits any pending text, checks ports and that some condition exists, then writes
 * the fields back onto the same RoutingRuleItem and sets DialogResult to true. Cancel and Escape
 * close with false and write nothing; Source and InboundTag are only shown, never assigned, so
 * they pass through unchanged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class RuleEditorWindow : Window
{
    /// <summary>
    /// The rule being edited. BtnSave_Click assigns its properties directly, so the caller sees the
    /// changes on this same instance.
    /// </summary>
    private readonly RoutingRuleItem _rule;
    /// <summary>
    /// Captured once, when the window opens. No input box adds process rows, so the process card
    /// appears only for rules that already had processes, and it stays visible even after every
    /// process row is removed.
    /// </summary>
    private readonly bool _hadLegacyProcesses;
    /// <summary>
    /// Protocol values other than bittorrent, http and tls, in their stored order. CurrentProtocols
    /// appends them, so saving keeps them even though no checkbox shows them.
    /// </summary>
    private readonly List<string> _unknownProtocols = [];
    /// <summary>
    /// An outbound tag that is not direct, block, proxy or a server tag. CurrentOutboundTag returns
    /// it while the proxy option is chosen, so such a tag survives a save instead of becoming
    /// "proxy".
    /// </summary>
    private string _customOutboundTag = "";
    /// <summary>
    /// Set while Load fills the controls. Change handlers check it and skip work, and Load
    /// refreshes once at its end.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Tokens in these collections are exactly what Save writes to Domain, Ip and Process.
    /// </summary>
    private readonly ObservableCollection<ValueRow> _domains = [];
    private readonly ObservableCollection<ValueRow> _ips = [];
    private readonly ObservableCollection<ValueRow> _processes = [];

    private sealed record TagOption(string Tag, string Text);
    private sealed record NetOption(string Value, string Text);
    private sealed record KindOption(string Prefix, string Text, string Hint);

    public RuleEditorWindow(RoutingRuleItem rule)
    {
        InitializeComponent();
        _rule = rule;
        // The check is on the rule as passed in, before any editing.
        _hadLegacyProcesses = rule.Process is { Count: > 0 };

        BindSectionToggle(SecDomainsToggle, SecDomainsBody);
        BindSectionToggle(SecIpsToggle, SecIpsBody);
        BindSectionToggle(SecAdvancedToggle, SecAdvancedBody);

        TxtGeoCatalogCount.Text = GeoCatalog.All.Count.ToString();

        ListDomains.ItemsSource = _domains;
        ListIps.ItemsSource = _ips;
        ListProcesses.ItemsSource = _processes;
        // Every add or remove, from any source, updates the badges and the summary.
        _domains.CollectionChanged += (_, _) => RefreshSectionsAndSummary();
        _ips.CollectionChanged += (_, _) => RefreshSectionsAndSummary();
        _processes.CollectionChanged += (_, _) => RefreshSectionsAndSummary();

        // Each known profile becomes a server outbound tag, labelled with its remarks plus the
        // country name when one resolves.
        var tags = new List<TagOption>();
        foreach (var profile in KnownProfiles())
        {
            var country = ServerCountry.Name(profile.CountryCode);
            var text = string.IsNullOrWhiteSpace(country)
                ? profile.Remarks
                : $"{profile.Remarks} — {country}";
            tags.Add(new TagOption(OutboundTags.ForServer(profile.Id), text));
        }
        // A rule can point at a server that is no longer among the profiles. Its tag gets its own
        // entry, labelled with the server id, so it stays selected and is saved unchanged.
        if (OutboundTags.IsServer(rule.OutboundTag) && tags.All(t => !string.Equals(t.Tag, rule.OutboundTag, StringComparison.Ordinal)))
            tags.Add(new TagOption(rule.OutboundTag,
                $"Удалённый сервер ({OutboundTags.ServerId(rule.OutboundTag)})"));
        // With no profiles, a single "proxy" entry keeps the combo non-empty, so options[0] in
        // SelectDestination and the default selection are always valid.
        if (tags.Count == 0)
            tags.Add(new TagOption("proxy", "Нет добавленных серверов (будет использован текущий)"));
        CmbPinnedServer.ItemsSource = tags;
        CmbPinnedServer.SelectedIndex = 0;

        // An empty value means any network; BtnSave_Click stores it as null.
        CmbNetwork.ItemsSource = new[]
        {
            new NetOption("", "Любая"),
            new NetOption("tcp", "Только TCP"),
            new NetOption("udp", "Только UDP"),
            new NetOption("tcp,udp", "TCP и UDP")
        };

        // TryCommitDomainInput prepends the selected prefix to each typed token, unless the token
        // already starts with a known prefix.
        CmbDomainKind.ItemsSource = new[]
        {
            new KindOption("domain:", "Сайт и поддомены",
                "example.com включает сам сайт и его поддомены. Ссылку можно вставить целиком."),
            new KindOption("full:", "Только точный адрес",
                "Совпадёт строго этот домен: поддомены под правило не попадут."),
            new KindOption("keyword:", "Адрес содержит текст",
                "Совпадение с частью доменного имени. Например, «google» поймает и google.com, и googleapis.com."),
            new KindOption("regexp:", "Регулярное выражение",
                "Синтаксис RE2. Например, ^.+\\.ru$ — все адреса в зоне .ru.")
        };
        CmbDomainKind.SelectedIndex = 0;

        // Load casts and searches the ItemsSource of CmbPinnedServer and CmbNetwork, so both must
        // be assigned before this call.
        Load();

        // Scrolling and focus are deferred to Loaded, when the window's content is in place.
        Loaded += (_, _) =>
        {
            Body.ScrollToTop();
            TxtRemarks.Focus();
            TxtRemarks.SelectAll();
        };
    }

    private static void BindSectionToggle(ToggleButton toggle, UIElement body)
    {
        // The body's visibility follows the toggle. Calling sync once up front applies the
        // toggle's initial state.
        void sync() => body.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        toggle.Checked += (_, _) => sync();
        toggle.Unchecked += (_, _) => sync();
        sync();
    }

    // MARK: - Load / save

    private void Load()
    {
        _loading = true;
        // IsEmpty decides the title, the save label and, further down, which section opens by
        // default.
        var isNew = _rule.IsEmpty;
        TxtDialogTitle.Text = isNew ? "Новое правило" : "Редактировать правило";
        TxtSaveLabel.Text = isNew ? "Создать правило" : "Сохранить правило";

        // The eyebrow shows the active routing set's name only when app state is available and the
        // name is non-empty.
        var routing = TryGetAppState()?.ActiveRouting;
        if (!string.IsNullOrEmpty(routing?.Name))
            TxtEyebrow.Text = $"НАБОР «{routing!.Name.ToUpperInvariant()}»";

        TxtRemarks.Text = _rule.Remarks;
        ChkEnabled.IsChecked = _rule.Enabled;
        SelectDestination(_rule.OutboundTag);

        // The match ignores case. A null or unmatched network falls back to the first option,
        // "Any".
        var networkOptions = (NetOption[])CmbNetwork.ItemsSource;
        CmbNetwork.SelectedItem = networkOptions.FirstOrDefault(n =>
            string.Equals(n.Value, _rule.Network ?? "", StringComparison.OrdinalIgnoreCase)) ?? networkOptions[0];

        // AddRow trims each value and skips blanks and duplicates, so a stored list with repeats
        // loads each value once.
        foreach (var domain in _rule.Domain ?? [])
            AddRow(_domains, domain, ValueRow.ForDomain);
        foreach (var ip in _rule.Ip ?? [])
            AddRow(_ips, ip, ValueRow.ForIp);
        foreach (var process in _rule.Process ?? [])
            AddRow(_processes, process, ValueRow.ForProcess);

        TxtPort.Text = _rule.Port ?? "";

        var protocols = _rule.Protocol ?? [];
        ChkBittorrent.IsChecked = protocols.Any(p => string.Equals(p, "bittorrent", StringComparison.OrdinalIgnoreCase));
        ChkHttp.IsChecked = protocols.Any(p => string.Equals(p, "http", StringComparison.OrdinalIgnoreCase));
        ChkTls.IsChecked = protocols.Any(p => string.Equals(p, "tls", StringComparison.OrdinalIgnoreCase));
        // Cleared before refilling, so calling Load again does not duplicate entries.
        _unknownProtocols.Clear();
        foreach (var p in protocols)
        {
            if (!string.Equals(p, "bittorrent", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(p, "http", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(p, "tls", StringComparison.OrdinalIgnoreCase))
                _unknownProtocols.Add(p);
        }

        // These lines describe conditions the editor has no controls for. The card listing them is
        // shown only when there is at least one.
        var preserved = new List<string>();
        if (_rule.Source is { Count: > 0 })
            preserved.Add("Источник (Source): " + string.Join(", ", _rule.Source));
        if (_rule.InboundTag is { Count: > 0 })
            preserved.Add("Входящие теги (InboundTag): " + string.Join(", ", _rule.InboundTag));
        if (_unknownProtocols.Count > 0)
            preserved.Add("Дополнительные протоколы: " + string.Join(", ", _unknownProtocols));
        if (preserved.Count > 0)
        {
            TxtPreservedFields.Text = "Условия из импортированного правила (сохранятся без изменений):\n"
                + string.Join("\n", preserved);
            CardPreservedFields.Visibility = Visibility.Visible;
        }

        // Protocols here include the unknown ones, so a rule with only an unrecognised protocol
        // still counts as having advanced settings.
        var hasAdvanced = !string.IsNullOrWhiteSpace(_rule.Port)
            || !string.IsNullOrWhiteSpace(_rule.Network)
            || protocols.Count > 0
            || preserved.Count > 0;
        // At most one section opens, in the order domains, IPs, advanced. A brand-new empty rule
        // opens domains. An existing rule with only a port opens advanced.
        var expandDomains = _domains.Count > 0 || (isNew && _ips.Count == 0 && !hasAdvanced);
        var expandIps = !expandDomains && _ips.Count > 0;
        var expandAdvanced = !expandDomains && !expandIps && hasAdvanced;
        SecDomainsToggle.IsChecked = expandDomains;
        SecIpsToggle.IsChecked = expandIps;
        SecAdvancedToggle.IsChecked = expandAdvanced;

        CardLegacyProcesses.Visibility = _hadLegacyProcesses ? Visibility.Visible : Visibility.Collapsed;

        // Change events fired during loading were skipped, so the summary is refreshed here once,
        // explicitly.
        _loading = false;
        RefreshSectionsAndSummary();
    }

    private void SelectDestination(string tag)
    {
        if (string.Equals(tag, "direct", StringComparison.OrdinalIgnoreCase))
            DestDirect.IsChecked = true;
        else if (string.Equals(tag, "block", StringComparison.OrdinalIgnoreCase))
            DestBlock.IsChecked = true;
        else if (OutboundTags.IsServer(tag))
        {
            // If the tag is not found, the first option is selected.
            var options = (List<TagOption>)CmbPinnedServer.ItemsSource;
            CmbPinnedServer.SelectedItem = options.FirstOrDefault(o => o.Tag == tag) ?? options[0];
            DestPin.IsChecked = true;
        }
        else
        {
            // Any non-empty tag other than "proxy" is remembered, so that CurrentOutboundTag can
            // return it.
            if (!string.IsNullOrWhiteSpace(tag) && !string.Equals(tag, "proxy", StringComparison.OrdinalIgnoreCase))
                _customOutboundTag = tag;
            DestProxy.IsChecked = true;
        }
        SyncDestinationPanels();
    }

    private void Dest_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still applying XAML values, before the
        // other named elements exist.
        if (!IsInitialized) return;
        SyncDestinationPanels();
    }

    private void SyncDestinationPanels()
    {
        // Guards the same early call during initialisation.
        if (PanelPinnedServer is null) return;
        var pin = DestPin.IsChecked == true;
        PanelPinnedServer.Visibility = pin ? Visibility.Visible : Visibility.Collapsed;
        // The note is shown only when a pinned server is chosen and the app runs in whitelist
        // mode.
        TxtWhitelistPinNote.Visibility = pin && CurrentRunMode() == RunMode.Whitelist
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The radio buttons are checked in a fixed order. A pinned choice with no selected item falls
    /// back to "proxy", as does the proxy option when no custom tag is stored.
    /// </summary>
    private string CurrentOutboundTag()
    {
        if (DestDirect.IsChecked == true) return "direct";
        if (DestBlock.IsChecked == true) return "block";
        if (DestPin.IsChecked == true)
            return (CmbPinnedServer.SelectedItem as TagOption)?.Tag ?? "proxy";
        return string.IsNullOrEmpty(_customOutboundTag) ? "proxy" : _customOutboundTag;
    }

    private void CmbDomainKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The hint text block may not exist yet when the selection changes during initialisation.
        if (CmbDomainKind.SelectedItem is KindOption kind && TxtDomainHint is not null)
            TxtDomainHint.Text = kind.Hint;
    }

    private void TxtDomainInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so that Enter only commits the input here.
            e.Handled = true;
            TryCommitDomainInput();
        }
    }

    private void BtnAddDomain_Click(object sender, RoutedEventArgs e) => TryCommitDomainInput();

    // MARK: - Domains / IPs

    private bool TryCommitDomainInput()
    {
        // Returns true when there is nothing to commit, and false only for a malformed link. Save
        // relies on this to stop.
        var raw = TxtDomainInput.Text.Trim();
        if (raw.Length == 0) return true;

        var defaultPrefix = (CmbDomainKind.SelectedItem as KindOption)?.Prefix ?? "domain:";
        // A regular expression may contain commas, spaces or semicolons, so it splits on line
        // breaks only. Only the start of the whole input is checked, so "regexp:^a b$" stays a
        // single token.
        var separators = (string.Equals(defaultPrefix, "regexp:", StringComparison.OrdinalIgnoreCase)
                          || raw.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase))
            ? new[] { '\n', '\r' }
            : new[] { ',', ' ', ';', '\n', '\r', '\t' };
        var tokens = raw.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var tokenRaw in tokens)
        {
            var value = tokenRaw;
            var prefix = defaultPrefix;
            // An explicit prefix in the token overrides the combo and is lowercased. Example:
            // "Full:Example.com" becomes prefix "full:" with value "Example.com".
            if (HasKnownPrefix(value))
            {
                var colon = value.IndexOf(':');
                prefix = value[..(colon + 1)].ToLowerInvariant();
                value = value[(colon + 1)..];
            }

            // Regex values are kept verbatim, since changing case or trimming would alter the
            // pattern.
            if (!string.Equals(prefix, "regexp:", StringComparison.OrdinalIgnoreCase))
            {
                if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
                    {
                        ShowError("Некорректная ссылка: " + tokenRaw);
                        SecDomainsToggle.IsChecked = true;
                        TxtDomainInput.Focus();
                        // Tokens before the bad link are already added, and the box keeps all its
                        // text. Committing again does not duplicate them, because AddRow skips
                        // existing tokens.
                        return false;
                    }
                    value = uri.Host;
                }
                // Wildcard and trailing characters are stripped and the value is lowercased.
                // Example: "*.Example.com/" becomes "example.com".
                value = value.TrimStart('*', '.').TrimEnd('/', '.').ToLowerInvariant();
            }

            // A token left empty by trimming, such as "*.", is skipped rather than stored as a
            // bare prefix.
            if (value.Length == 0) continue;
            AddRow(_domains, prefix + value, ValueRow.ForDomain);
        }

        TxtDomainInput.Clear();
        TxtDomainInput.Focus();
        ClearError();
        RefreshSectionsAndSummary();
        return true;
    }

    private void TxtIpInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            TryCommitIpInput();
        }
    }

    private void BtnAddIp_Click(object sender, RoutedEventArgs e) => TryCommitIpInput();

    private bool TryCommitIpInput()
    {
        var raw = TxtIpInput.Text.Trim();
        if (raw.Length == 0) return true;

        var invalid = new List<string>();
        // Every token is tried. Valid ones are added even when others fail, and the failures are
        // reported together.
        var tokens = raw.Split([',', ' ', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var tokenRaw in tokens)
        {
            // An empty result from Sanitize.Ip marks the token as invalid; otherwise the
            // normalised form is stored.
            var normalized = Sanitize.Ip(tokenRaw);
            if (normalized.Length == 0)
            {
                invalid.Add(tokenRaw);
                continue;
            }
            AddRow(_ips, normalized, ValueRow.ForIp);
        }

        if (invalid.Count > 0)
        {
            ShowError("Не похоже на IP-адрес или подсеть: " + string.Join(", ", invalid));
            SecIpsToggle.IsChecked = true;
            TxtIpInput.Focus();
            // The input box keeps its text, so the user can correct the bad tokens.
            return false;
        }

        TxtIpInput.Clear();
        TxtIpInput.Focus();
        ClearError();
        RefreshSectionsAndSummary();
        return true;
    }

    private void BtnRemoveValue_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's token. The token is removed from whichever list holds
        // it.
        if (sender is not Button { Tag: string token }) return;
        Remove(_domains, token);
        Remove(_ips, token);
        Remove(_processes, token);
        RefreshSectionsAndSummary();
    }

    internal static void Remove(ObservableCollection<ValueRow> list, string token)
    {
        // A regexp row is found by its exact case, as AddRow tells such rows apart.
        var comparison = token.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var row = list.FirstOrDefault(r => string.Equals(r.Token, token, comparison));
        if (row is not null)
            list.Remove(row);
    }

    private static void AddRow(ObservableCollection<ValueRow> list, string token, Func<string, ValueRow> factory)
    {
        var trimmed = token.Trim();
        if (trimmed.Length == 0) return;
        // Tokens starting with "regexp:" compare case-sensitively; all others ignore case. So
        // "domain:Example.com" duplicates "domain:example.com", but "regexp:A" and "regexp:a" are
        // separate rows.
        var comparison = trimmed.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (list.Any(r => string.Equals(r.Token, trimmed, comparison))) return;
        list.Add(factory(trimmed));
    }

    private void BtnPickGeo_Click(object sender, RoutedEventArgs e)
    {
        // The picker receives the current domain and IP tokens.
        var picker = new GeoPickerWindow(
            _domains.Select(r => r.Token).Concat(_ips.Select(r => r.Token)))
        { Owner = this };
        if (picker.ShowDialog() != true) return;

        // Only catalog tokens are synced. A catalog entry left unselected in the picker is
        // removed, while values the user typed are untouched.
        var catalogTokens = new HashSet<string>(
            GeoCatalog.All.Select(g => g.Token), StringComparer.OrdinalIgnoreCase);

        var selectedDomains = new HashSet<string>(picker.SelectedDomains, StringComparer.OrdinalIgnoreCase);
        var selectedIps = new HashSet<string>(picker.SelectedIps, StringComparer.OrdinalIgnoreCase);
        // Iterating backwards keeps indices of entries not yet visited valid after RemoveAt.
        for (var i = _domains.Count - 1; i >= 0; i--)
        {
            var token = _domains[i].Token;
            if (catalogTokens.Contains(token) && !selectedDomains.Contains(token))
                _domains.RemoveAt(i);
        }
        for (var i = _ips.Count - 1; i >= 0; i--)
        {
            var token = _ips[i].Token;
            if (catalogTokens.Contains(token) && !selectedIps.Contains(token))
                _ips.RemoveAt(i);
        }

        // Newly selected entries are added; AddRow skips those already present.
        foreach (var token in picker.SelectedDomains)
            AddRow(_domains, token, ValueRow.ForDomain);
        foreach (var token in picker.SelectedIps)
            AddRow(_ips, token, ValueRow.ForIp);
        if (picker.SelectedDomains.Count > 0) SecDomainsToggle.IsChecked = true;
        if (picker.SelectedIps.Count > 0) SecIpsToggle.IsChecked = true;
        ClearError();
        RefreshSectionsAndSummary();
    }

    // MARK: - Live summary / advanced

    private void PendingInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        ClearError();
        RefreshSectionsAndSummary();
    }

    private void Advanced_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        ClearError();
        RefreshSectionsAndSummary();
    }

    private void CmbNetwork_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        RefreshSectionsAndSummary();
    }

    private void Protocol_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        RefreshSectionsAndSummary();
    }

    private void RefreshSectionsAndSummary()
    {
        // The summary controls may not exist yet when an early event arrives.
        if (_loading || TxtSummaryTitle is null) return;

        TxtNoDomains.Visibility = _domains.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtNoIps.Visibility = _ips.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateSectionBadge(_domains, BadgeDomainsCount, TxtDomainsCount, TxtDomainsSub,
            "Адреса, поддомены и готовые списки");
        UpdateSectionBadge(_ips, BadgeIpsCount, TxtIpsCount, TxtIpsSub,
            "Точные адреса или сети");

        CardLegacyProcesses.Visibility = _hadLegacyProcesses ? Visibility.Visible : Visibility.Collapsed;
        if (_hadLegacyProcesses)
        {
            BadgeProcessesCount.Visibility = _processes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtProcessesCount.Text = _processes.Count.ToString();
            TxtNoProcesses.Visibility = _processes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CardTunWarning.Visibility = _processes.Count > 0 && CurrentRunMode() == RunMode.Tun
                ? Visibility.Visible : Visibility.Collapsed;
        }
        else
            CardTunWarning.Visibility = Visibility.Collapsed;

        var protocols = CurrentProtocols();
        var hasPort = !string.IsNullOrWhiteSpace(TxtPort.Text);
        var network = (CmbNetwork.SelectedItem as NetOption)?.Value ?? "";
        var hasNetwork = network.Length > 0;
        // Counts groups, not values: port, network, protocols, Source and InboundTag each add at
        // most one.
        var advancedCount = (hasPort ? 1 : 0) + (hasNetwork ? 1 : 0)
                          + (protocols.Count > 0 ? 1 : 0)
                          + (_rule.Source is { Count: > 0 } ? 1 : 0)
                          + (_rule.InboundTag is { Count: > 0 } ? 1 : 0);
        BadgeAdvancedCount.Visibility = advancedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtAdvancedCount.Text = advancedCount.ToString();
        var advancedParts = new List<string>();
        if (hasPort) advancedParts.Add($"порты {TxtPort.Text.Trim()}");
        if (hasNetwork) advancedParts.Add(network.ToUpperInvariant());
        if (protocols.Count > 0)
            advancedParts.Add(string.Join(", ", protocols.Select(p =>
                string.Equals(p, "bittorrent", StringComparison.OrdinalIgnoreCase) ? "BitTorrent" : p.ToUpperInvariant())));
        TxtAdvancedSub.Text = advancedParts.Count > 0
            ? string.Join(" · ", advancedParts)
            : "Порты, транспорт и протоколы";

        // Example: three domains, one IP and port "80,443" give 3 groups and 5 values, because the
        // port text counts as one value.
        var groups = (_domains.Count > 0 ? 1 : 0) + (_ips.Count > 0 ? 1 : 0)
                     + (_processes.Count > 0 ? 1 : 0) + advancedCount;
        var criteria = _domains.Count + _ips.Count + _processes.Count + protocols.Count
                       + (_rule.Source?.Count ?? 0) + (_rule.InboundTag?.Count ?? 0)
                       + (hasPort ? 1 : 0)
                       + (hasNetwork ? 1 : 0);
        // Text typed but not yet added only changes the hint line. Save commits it.
        var pendingInput = !string.IsNullOrWhiteSpace(TxtDomainInput.Text)
                           || !string.IsNullOrWhiteSpace(TxtIpInput.Text);

        TxtSummaryTitle.Text = groups > 0
            ? $"{groups} {Plural(groups, "группа условий", "группы условий", "групп условий")} · "
              + $"{criteria} {Plural(criteria, "значение", "значения", "значений")}"
            : "Добавьте хотя бы одно условие";
        TxtSummarySub.Text = pendingInput
            ? "Введённый текст будет добавлен при сохранении."
            : "И между разделами · ИЛИ внутри списков";
    }

    private static void UpdateSectionBadge(
        ObservableCollection<ValueRow> items,
        Border badge,
        TextBlock countLabel,
        TextBlock subtitle,
        string emptySubtitle)
    {
        if (items.Count == 0)
        {
            badge.Visibility = Visibility.Collapsed;
            subtitle.Text = emptySubtitle;
            return;
        }

        badge.Visibility = Visibility.Visible;
        countLabel.Text = items.Count.ToString();
        var first = items[0].Display;
        // Long first entries are cut to 49 characters plus an ellipsis, so the shown text is at
        // most 50 characters.
        if (first.Length > 52) first = first[..49] + "…";
        subtitle.Text = items.Count > 1
            ? $"{first} и ещё {items.Count - 1}"
            : first;
    }

    private List<string> CurrentProtocols()
    {
        var protocols = new List<string>();
        // Null-conditional access covers calls made before the checkboxes exist. The order is
        // fixed, with unknown protocols last.
        if (ChkBittorrent?.IsChecked == true) protocols.Add("bittorrent");
        if (ChkHttp?.IsChecked == true) protocols.Add("http");
        if (ChkTls?.IsChecked == true) protocols.Add("tls");
        protocols.AddRange(_unknownProtocols);
        return protocols;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape closes as a cancel; nothing is written to the rule.
            e.Handled = true;
            DialogResult = false;
            Close();
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Pending typed text is committed first. A bad link or IP stops the save before anything
        // is written.
        if (!TryCommitDomainInput() || !TryCommitIpInput()) return;

        // Port errors are shown in the advanced section, which is opened so the error is visible.
        if (!TryNormalizePorts(TxtPort.Text, out var port, out var portError))
        {
            SecAdvancedToggle.IsChecked = true;
            ShowError(portError);
            TxtPort.Focus();
            return;
        }

        var network = (CmbNetwork.SelectedItem as NetOption)?.Value ?? "";
        var protocols = CurrentProtocols();
        // Imported Source or InboundTag values count as conditions, so a rule with only those
        // still saves.
        var hasPreserved = _rule.Source is { Count: > 0 } || _rule.InboundTag is { Count: > 0 };

        if (_domains.Count == 0 && _ips.Count == 0 && _processes.Count == 0
            && protocols.Count == 0 && port.Length == 0 && network.Length == 0 && !hasPreserved)
        {
            ShowError("Добавьте хотя бы один сайт, IP-адрес, порт, транспорт или протокол — иначе правилу не с чем совпадать.");
            SecDomainsToggle.IsChecked = true;
            TxtDomainInput.Focus();
            return;
        }

        // Source and InboundTag are not assigned here, so they keep their imported values.
        _rule.Remarks = TxtRemarks.Text.Trim();
        _rule.Enabled = ChkEnabled.IsChecked == true;
        _rule.OutboundTag = CurrentOutboundTag();
        // Empty collections are stored as null, not as empty lists.
        _rule.Domain = _domains.Count > 0 ? _domains.Select(r => r.Token).ToList() : null;
        _rule.Ip = _ips.Count > 0 ? _ips.Select(r => r.Token).ToList() : null;
        _rule.Process = _processes.Count > 0 ? _processes.Select(r => r.Token).ToList() : null;
        _rule.Protocol = protocols.Count > 0 ? protocols : null;
        _rule.Port = port.Length > 0 ? port : null;
        _rule.Network = network.Length > 0 ? network : null;

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Приводит строку портов к виду ядра (&quot;80,8080-9090&quot;). Возвращает пустую строку, если порты не заданы.
    /// </summary>
    private static bool TryNormalizePorts(string raw, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        var value = raw.Trim();
        // An empty field is valid and yields an empty string, which Save stores as a null port.
        if (value.Length == 0) return true;
        // The full range is accepted as a special case, spaces ignored, because the per-token
        // check below rejects 0.
        if (value.Replace(" ", "") == "0-65535")
        {
            normalized = "0-65535";
            return true;
        }

        var parts = new List<string>();
        // Empty entries between commas are dropped. Example: " 80,, 1000 - 2000 " becomes
        // "80,1000-2000".
        foreach (var tokenRaw in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = tokenRaw.Split('-', StringSplitOptions.TrimEntries);
            // "1-2-3" splits into three pieces and "-5" has an empty start; both are rejected
            // here.
            if (pieces.Length is < 1 or > 2
                || !int.TryParse(pieces[0], out var start)
                || start is < 1 or > 65535)
            {
                error = "Порты: укажите числа от 1 до 65535 через запятую или диапазон (например, 80, 443, 1000-2000).";
                return false;
            }
            if (pieces.Length == 2)
            {
                // A reversed range such as "3-1" fails.
                if (!int.TryParse(pieces[1], out var end) || end is < 1 or > 65535 || start > end)
                {
                    error = "Порты: начало диапазона не должно быть больше конца (1–65535).";
                    return false;
                }
                parts.Add($"{start}-{end}");
            }
            else
                parts.Add(start.ToString());
        }

        normalized = string.Join(",", parts);
        return true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        // TextChanged handlers can reach this before the error block exists.
        if (TxtError is null) return;
        TxtError.Text = "";
        TxtError.Visibility = Visibility.Collapsed;
    }

    // MARK: - Shared editor state

    private static AppState? TryGetAppState()
    {
        // Any exception from App.State is treated as no state, so the editor still opens with
        // defaults.
        try { return App.State; } catch { return null; }
    }

    /// <summary>
    /// ToList takes a snapshot of the profiles; with no state the list is empty.
    /// </summary>
    private static IEnumerable<ProfileItem> KnownProfiles() => TryGetAppState()?.Profiles.ToList() ?? [];

    /// <summary>
    /// Without app state, the mode is assumed to be Tun.
    /// </summary>
    private static RunMode CurrentRunMode() => TryGetAppState()?.Settings.Mode ?? RunMode.Tun;

    /// <summary>
    /// "geosite:" is accepted as an explicit prefix, but "geoip:" is not.
    /// </summary>
    private static bool HasKnownPrefix(string v) =>
        v.StartsWith("domain:", StringComparison.OrdinalIgnoreCase)
        || v.StartsWith("full:", StringComparison.OrdinalIgnoreCase)
        || v.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase)
        || v.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase)
        || v.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase);

    private static string Plural(int n, string one, string few, string many)
    {
        // Picks the Russian noun form. Examples: 1 and 21 take the first form; 2 to 4 and 22 take
        // the second; 0, 5, 11 to 14 and 25 take the third.
        var mod100 = n % 100;
        var mod10 = n % 10;
        if (mod10 == 1 && mod100 != 11) return one;
        if (mod10 is >= 2 and <= 4 && mod100 is not (>= 12 and <= 14)) return few;
        return many;
    }

    /// <summary>One row of the domain/IP/process lists with its user-facing meaning.</summary>
    public sealed record ValueRow(string Token, string Display, string Kind)
    {
        /// <summary>
        /// A row for a stored domain token. Prefixes are kept in the saved rule,
        /// so the prefix itself is what explains how a token will be matched.
        /// </summary>
        public static ValueRow ForDomain(string token)
        {
            if (token.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, FriendlyList(token), "список сайтов");
            if (token.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, token["domain:".Length..], "сайт и поддомены");
            if (token.StartsWith("full:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, token["full:".Length..], "только точный адрес");
            if (token.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, token["keyword:".Length..], "содержит текст");
            if (token.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, token["regexp:".Length..], "регулярное выражение");
            // A token with no known prefix, as a stored rule may hold, is shown as it is and
            // labelled plainly as a domain.
            return new ValueRow(token, token, "домен");
        }

        /// <summary>A row for a stored IP token. geoip uses a prefix and therefore a title.</summary>
        public static ValueRow ForIp(string token)
        {
            if (token.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                return new ValueRow(token, FriendlyList(token), "список IP");
            return new ValueRow(token, token, token.Contains('/') ? "подсеть" : "IP-адрес");
        }

        /// <summary>A row for a process rule. Process rules are stored without a prefix.</summary>
        public static ValueRow ForProcess(string token) =>
            new(token, token, token.Contains('\\') || token.Contains('/') ? "полный путь" : "программа");

        // A stored geosite / geoip token reads better as its catalog title.
        private static string FriendlyList(string token) =>
            GeoCatalog.All.FirstOrDefault(g => string.Equals(g.Token, token, StringComparison.OrdinalIgnoreCase))?.Title
            ?? token;
    }
}
