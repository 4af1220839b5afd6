/*
 * A dialog that lets the user tick one or more programs, taken either from running processes or
 * from an installed-programs scan, and filter them with a search box. Refresh builds AppItem rows
 * from the chosen source and restores earlier ticks from _checkedPicks, which is keyed by file
 * name, so ticks outlive a change of source. Each tick change updates _checkedPicks and rebuilds
 * the suggested companion rows and the footer counts. Icons load lazily per row, and a background
 * loop tied to a refresh generation fills in the rest. AcceptSelection copies the picks and the
 * ticked companions into the public results and closes with DialogResult true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LiteVpn.Models;
using LiteVpn.Services;

namespace LiteVpn.Views;

public partial class AppPickerWindow : Window
{
    /// <summary>
    /// Set only by Src_Checked and the constructor; Refresh reads it to choose the scanner and the
    /// heading texts.
    /// </summary>
    private AppPickerSource _source;
    /// <summary>
    /// Holds each trimmed entry and also its file-name part, case-insensitively, so an entry given
    /// as a full path matches an app by either FileName or FullPath. For example, "C:\Games\a.exe"
    /// adds both "C:\Games\a.exe" and "a.exe".
    /// </summary>
    private readonly HashSet<string> _alreadyAdded = new(StringComparer.OrdinalIgnoreCase);

    // Отметки переживают смену источника и обновление списка; ключ — имя файла.
    private readonly Dictionary<string, AppPick> _checkedPicks = new(StringComparer.OrdinalIgnoreCase);

    // Итог «одним выбором»: первый отмеченный процесс.
    public string? SelectedProcess => SelectedProcesses.FirstOrDefault();

    // Итог «списком»: все отмеченные.
    public IReadOnlyList<string> SelectedProcesses => _selectedProcesses;
    /// <summary>
    /// Filled only by AcceptSelection, so it stays empty when the window is closed through Cancel
    /// or Escape.
    /// </summary>
    private readonly List<string> _selectedProcesses = new();

    // Полная экранная запись — имя, путь и источник: «Добавить» кладёт её в список приложений.
    public List<AppPick> SelectedPicks { get; } = new();

    /// <summary>
    /// Rows from the last Refresh; ApplyFilter shows a subset of them, but RebuildRelatedAndSummary
    /// reads ticks from all of them, including rows the search hides.
    /// </summary>
    private List<AppItem> _allItems = new();
    /// <summary>
    /// Computed once per Refresh and passed to FindRelated for every ticked program.
    /// </summary>
    private List<RunningApp> _cachedCandidates = new();
    /// <summary>
    /// Each Refresh increments this, so a background icon loop started by an earlier Refresh sees a
    /// different value and stops.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Volatile because PrewarmRemainingIconsAsync reads it after ConfigureAwait(false), where it
    /// may run off the UI thread.
    /// </summary>
    private volatile bool _closed;

    public AppPickerWindow()
        : this(AppPickerSource.Running, null)
    {
    }

    public AppPickerWindow(AppPickerSource source)
        : this(source, null)
    {
    }

    /// <summary>Программы, уже оказавшиеся в списке, — помечаются, выбирать их нельзя.</summary>
    public AppPickerWindow(IEnumerable<string>? alreadyAdded)
        : this(AppPickerSource.Running, alreadyAdded)
    {
    }

    public AppPickerWindow(AppPickerSource source, IEnumerable<string>? alreadyAdded)
    {
        // A null list leaves the set empty; null or blank entries are skipped below.
        if (alreadyAdded != null)
        {
            foreach (var name in alreadyAdded)
            {
                var n = (name ?? "").Trim();
                if (n.Length == 0) continue;
                _alreadyAdded.Add(n);
                // For a bare file name this yields the same string, and the HashSet ignores the
                // second Add.
                var file = System.IO.Path.GetFileName(n);
                if (file.Length > 0) _alreadyAdded.Add(file);
            }
        }

        // Named controls exist only after this call, and _source is assigned before a radio button
        // is checked, so any Src_Checked it raises sees the same source.
        InitializeComponent();
        _source = source;
        (source == AppPickerSource.Installed ? SrcInstalled : SrcRunning).IsChecked = true;
        Refresh();
        Loaded += (_, _) => TxtSearch.Focus();

        // После закрытия окна иконки больше не досчитываются.
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// An empty FullPath is not looked up, so matching then relies on the file name alone.
    /// </summary>
    private bool IsAlreadyInList(RunningApp app) =>
        _alreadyAdded.Contains(app.FileName) ||
        (app.FullPath.Length > 0 && _alreadyAdded.Contains(app.FullPath));

    private void Refresh()
    {
        // Captured before scanning and handed to the background loop, which compares it with the
        // field on every step.
        var generation = ++_refreshGeneration;

        // Installed entries are converted into RunningApp with 0 as the last argument, so both
        // sources go through the same code below.
        var apps = _source == AppPickerSource.Installed
            ? InstalledApps.Scan().Select(a => new RunningApp(a.File, a.Path, a.Title, 0)).ToList()
            : ProcessScanner.Scan();

        // «Помощники» собираются один раз на всю выборку, а не на каждый клик.
        _cachedCandidates = InstalledApps.Candidates(apps);

        // Иконки первых строк запрашиваются сразу.
        for (var i = 0; i < apps.Count && i < 10; i++)
        {
            // Only up to the first ten paths are requested here; the remaining rows are left to
            // PrewarmRemainingIconsAsync and to the Icon getter.
            AppIcons.For(apps[i].FullPath);
        }

        _allItems = apps.Select(a =>
        {
            var alreadyAdded = IsAlreadyInList(a);
            // Rows already in the list show as ticked. Otherwise a tick is restored by file name,
            // so a program ticked under one source stays ticked if the same file appears under the
            // other.
            var isChecked = alreadyAdded || _checkedPicks.ContainsKey(a.FileName);
            var item = new AppItem(a, alreadyAdded, isChecked);
            // This subscription is what keeps _checkedPicks and the companion list in step with
            // clicks.
            item.PropertyChanged += OnAppItemPropertyChanged;
            return item;
        }).ToList();

        TxtTitle.Text = _source == AppPickerSource.Installed
            ? "Установленные программы"
            : "Запущенные программы";
        TxtIntro.Text = _source == AppPickerSource.Installed
            ? "Отметьте нужные программы (по ярлыкам меню «Пуск»). Программы из Microsoft Store ядро не различает."
            : "Отметьте одну или несколько программ — они попадут в список. Спутники игр подберутся автоматически.";

        // The new list is shown through the current search text before the related rows and counts
        // are recomputed.
        ApplyFilter();
        RebuildRelatedAndSummary();

        // Остальные иконки досчитываются фоном по одной.
        _ = PrewarmRemainingIconsAsync(_allItems, generation);
    }

    private async Task PrewarmRemainingIconsAsync(IReadOnlyList<AppItem> items, int generation)
    {
        try
        {
            foreach (var item in items)
            {
                // Checked before every item, so closing the window or running another Refresh
                // stops the loop at the next icon.
                if (_closed || generation != _refreshGeneration) return;
                // With ConfigureAwait(false) the loop may continue on a pool thread;
                // RaiseIconChanged carries the notification back to the dispatcher.
                await item.EnsureIconAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Окно могло закрыться — досчитывать иконки уже никому не нужно.
        }
    }

    /// <summary>Откликается на <see cref="AppItem.IsChecked"/> (щелчком по галке и выбором пункта).</summary>
    private void OnAppItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other properties are ignored, as are rows already in the list, whose IsChecked setter
        // refuses changes anyway.
        if (e.PropertyName != nameof(AppItem.IsChecked) || sender is not AppItem item || item.IsAlreadyAdded)
        {
            return;
        }

        if (item.IsChecked)
        {
            // The indexer overwrites, so rows sharing a file name collapse into one pick, and the
            // path of the row ticked last is kept.
            _checkedPicks[item.FileName] = new AppPick
            {
                File = item.FileName,
                Path = item.FullPath,
                Title = item.DisplayName
            };
        }
        else
        {
            _checkedPicks.Remove(item.FileName);
        }

        RebuildRelatedAndSummary();
    }

    private void ApplyFilter()
    {
        // ApplyFilter can be reached before the named controls are created, so it returns quietly
        // in that case.
        if (ListApps is null)
        {
            return;
        }

        var q = (TxtSearch?.Text ?? "").Trim();
        // An empty query shows _allItems itself; otherwise a new list of rows whose display name,
        // file name or path contains the query.
        var view = q.Length == 0
            ? _allItems
            : _allItems.Where(a => a.Matches(q)).ToList();
        ListApps.ItemsSource = view;

        if (TxtEmpty is not null)
        {
            TxtEmpty.Visibility = view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Спутники подбираются только для отмеченных программ, которых ещё нет в списке.</summary>
    private void RebuildRelatedAndSummary()
    {
        // Bases come only from ticked rows of the current list, so picks kept from the other
        // source suggest no companions.
        var checkedBases = _allItems.Where(i => !i.IsAlreadyAdded && i.IsChecked).Select(i => i.App).ToList();

        // The emptiness test uses _checkedPicks, so when every pick comes from the other source
        // the loop finds no bases and the section is hidden.
        if (_checkedPicks.Count == 0)
        {
            ListRelated.ItemsSource = null;
            ShowRelated(false);
        }
        else
        {
            var merged = new Dictionary<string, RelatedRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in checkedBases)
            {
                foreach (var rel in ProcessScanner.FindRelated(b, _cachedCandidates))
                {
                    // A companion is skipped if it is already in the list, is itself a main pick,
                    // or was proposed by an earlier base, which keeps the first reason found.
                    if (_alreadyAdded.Contains(rel.FileName)) continue;
                    if (_checkedPicks.ContainsKey(rel.FileName)) continue;
                    if (merged.ContainsKey(rel.FileName)) continue;

                    // Rows are recreated ticked on every rebuild, so unticking a companion is
                    // undone whenever any main tick changes.
                    var row = new RelatedRow(rel.FileName, rel.FullPath, rel.DisplayName,
                        rel.CompanionReason ?? "", isChecked: true);
                    // Ticking a companion only recounts; it does not rebuild the list.
                    row.PropertyChanged += (_, _) => UpdateFooterCounts();
                    merged[rel.FileName] = row;
                }
            }

            var rows = merged.Values.ToList();
            ListRelated.ItemsSource = rows;
            ShowRelated(rows.Count > 0);
        }

        UpdateFooterCounts();
    }

    private void UpdateFooterCounts()
    {
        // No related list counts as zero.
        var relatedChecked = (ListRelated.ItemsSource as IEnumerable<RelatedRow>)?.Count(r => r.Checked) ?? 0;
        // For example, 2 picks and 3 ticked companions in a list of 40 give "Добавить · 5" and
        // "выбрано: 5 (из 40)". Picks kept from the other source count in the total, while the
        // number in brackets counts only the current list.
        var total = _checkedPicks.Count + relatedChecked;
        BtnAdd.IsEnabled = total > 0;
        BtnAdd.Content = total > 0 ? $"Добавить · {total}" : "Добавить";
        TxtCount.Text = total > 0 ? $"выбрано: {total} (из {_allItems.Count})" : $"найдено программ: {_allItems.Count}";
    }

    private void ShowRelated(bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        TxtRelatedTitle.Visibility = v;
        TxtRelatedHint.Visibility = v;
        RelatedBox.Visibility = v;
    }

    private void Src_Checked(object sender, RoutedEventArgs e)
    {
        // Tag "installed" selects Installed and any other string selects Running; the ListApps
        // check ignores events raised before the controls exist.
        if (sender is not RadioButton { Tag: string tag } || ListApps is null) return;
        var src = tag == "installed" ? AppPickerSource.Installed : AppPickerSource.Running;
        // Checking the current source again does nothing unless the list is empty.
        if (src == _source && _allItems.Count > 0) return;
        _source = src;
        Refresh();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

    // Двойной щелчок отмечает программу и сразу добавляет выбранное.
    private void ListApps_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource may be an element nested inside the row; it takes the AppItem as its
        // DataContext, and clicks outside a row give null.
        var item = (e.OriginalSource as FrameworkElement)?.DataContext as AppItem;
        if (item is not { IsSelectable: true }) return;

        item.IsChecked = true;
        // Setting IsChecked runs OnAppItemPropertyChanged, which adds the pick, so earlier ticks
        // are accepted together with this one.
        if (_checkedPicks.Count > 0) AcceptSelection();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape закрывает окно без выбора.
        if (e.Key != Key.Escape) return;
        // Marked handled so the key goes no further once the window closes.
        e.Handled = true;
        DialogResult = false;
        Close();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e) => AcceptSelection();

    private void AcceptSelection()
    {
        // With nothing ticked the window stays open.
        if (_checkedPicks.Count == 0) return;

        // Main picks come first, in dictionary order, and companions after them; SelectedProcess
        // is the first of all of these.
        foreach (var pick in _checkedPicks.Values)
        {
            _selectedProcesses.Add(pick.File);
            SelectedPicks.Add(pick);
        }

        if (ListRelated.ItemsSource is IEnumerable<RelatedRow> rows)
        {
            foreach (var r in rows.Where(x => x.Checked))
            {
                // Skips a companion that is also a main pick, so no file is added twice.
                if (_checkedPicks.ContainsKey(r.FileName)) continue;
                _selectedProcesses.Add(r.FileName);

                SelectedPicks.Add(new AppPick
                {
                    File = r.FileName,
                    Path = r.FullPath,
                    Title = r.DisplayName
                });
            }
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Пункт списка: имя, путь, иконка, уже в списке ли.</summary>
    public sealed class AppItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private ImageSource? _icon;
        private bool _iconLoaded;
        /// <summary>
        /// Used as a flag with Interlocked.Exchange: 0 means no load has started, and 1 means a
        /// load is under way or finished.
        /// </summary>
        private int _iconLoading;

        public AppItem(RunningApp app, bool isAlreadyAdded, bool isChecked)
        {
            App = app;
            IsAlreadyAdded = isAlreadyAdded;
            _isChecked = isChecked;
            // For example "game.exe · C:\Games\game.exe", or just "game.exe" when the path is
            // blank.
            Subtitle = string.IsNullOrWhiteSpace(app.FullPath) ? app.FileName : app.FileName + " · " + app.FullPath;

            // Иконка уже в кэше — берём сразу, без фонового запроса.
            if (AppIcons.TryGetCached(app.FullPath, out var cached))
            {
                _icon = cached;
                _iconLoaded = true;
            }
        }

        public RunningApp App { get; }
        public bool IsAlreadyAdded { get; }

        public bool IsSelectable => !IsAlreadyAdded;
        public double RowOpacity => IsAlreadyAdded ? 0.6 : 1;
        public Visibility AlreadyAddedVisibility => IsAlreadyAdded ? Visibility.Visible : Visibility.Collapsed;

        public string DisplayName => App.DisplayName;
        public string FileName => App.FileName;
        public string FullPath => App.FullPath;
        public string Subtitle { get; }

        public ImageSource? Icon
        {
            get
            {
                // A binding calls this getter: the first read may return null and start a load,
                // and RaiseIconChanged later makes the binding read it again.
                if (_iconLoaded)
                {
                    return _icon;
                }

                if (AppIcons.TryGetCached(App.FullPath, out var cached))
                {
                    _icon = cached;
                    _iconLoaded = true;
                    return _icon;
                }

                _ = EnsureIconAsync();
                return null;
            }
        }

        /// <summary>Дотягивает иконку; вызывается и фоновым досчётом иконок.</summary>
        public async Task EnsureIconAsync()
        {
            try
            {
                if (_iconLoaded)
                {
                    return;
                }

                if (AppIcons.TryGetCached(App.FullPath, out var cached))
                {
                    _icon = cached;
                    _iconLoaded = true;
                    RaiseIconChanged();
                    return;
                }

                // Загрузку иконки запускает только первый вызов.
                if (Interlocked.Exchange(ref _iconLoading, 1) != 0)
                {
                    return;
                }

                // The code after this await may run off the UI thread, which is why
                // RaiseIconChanged checks the dispatcher.
                _icon = await AppIcons.GetAsync(App.FullPath).ConfigureAwait(false);
                _iconLoaded = true;
                RaiseIconChanged();
            }
            catch
            {
                // On failure the row is marked loaded with no notification, so the getter stops
                // trying again.
                _iconLoaded = true;
            }
        }

        private void RaiseIconChanged()
        {
            var handlers = PropertyChanged;
            if (handlers == null)
            {
                return;
            }

            // With no application dispatcher, or when already on its thread, the event is raised
            // directly.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                handlers(this, new PropertyChangedEventArgs(nameof(Icon)));
                return;
            }

            // Nothing is posted once the dispatcher has begun shutting down.
            if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                dispatcher.BeginInvoke(
                    () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon))));
            }
        }

        public bool Matches(string query) =>
            DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            FileName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            FullPath.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Пункт «уже в списке» не переключается.
                if (IsAlreadyAdded || _isChecked == value) return;
                _isChecked = value;
                // Raised only on a real change, so OnAppItemPropertyChanged runs once per toggle.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class RelatedRow : INotifyPropertyChanged
    {
        private bool _checked;

        public RelatedRow(string fileName, string fullPath, string displayName, string reason, bool isChecked)
        {
            FileName = fileName;
            FullPath = fullPath;
            // A blank display name falls back to the file name.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? fileName : displayName;
            Reason = reason;
            _checked = isChecked;
        }

        public string FileName { get; }
        public string FullPath { get; }
        public string DisplayName { get; }
        public string Reason { get; }

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
