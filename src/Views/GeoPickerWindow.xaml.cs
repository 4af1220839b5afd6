using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using LiteVpn.Services;

namespace LiteVpn.Views;

/// <summary>
/// Окно выбора готовых списков маршрутизации: geosite — категории сайтов,
/// geoip — наборы IP.
///
/// Принимает уже имеющиеся записи — те, которые пользователь набрал вручную или
/// выбрал раньше, — и сразу отмечает их. Внизу возвращает, что именно
/// выбрано: по нему код решает, добавлять в один раздел или раскладывать
/// по разделам сайтов и IP.
/// </summary>
public partial class GeoPickerWindow : Window
{
    /// <summary>
    /// Both lists are filled only by Apply, in catalog order. After Cancel, the close button or
    /// Escape they stay empty.
    /// </summary>
    public List<string> SelectedDomains { get; } = new();
    public List<string> SelectedIps { get; } = new();

    private readonly ListCollectionView? _view;
    private string _activeCategory = "";

    /// <param name="alreadyPresent">Записи, которые уже есть в перечне (набор
    /// пользователя или выбранное ранее). Окно отмечает совпадающие списки.</param>
    public GeoPickerWindow(IEnumerable<string> alreadyPresent)
    {
        // Tokens match ignoring case. Entries not found in the catalog are dropped and never come
        // back in the result.
        var present = new HashSet<string>(alreadyPresent, StringComparer.OrdinalIgnoreCase);
        Rows = GeoCatalog.All.Select(e => new GeoRow(e, present.Contains(e.Token))).ToList();
        foreach (var row in Rows)
        {
            // Every checkbox toggle recounts the footer.
            row.PropertyChanged += (_, _) => UpdateFooter();
        }

        InitializeComponent();
        DataContext = this;

        // _view stays null until here, so any category or search event raised earlier is ignored
        // by RefreshFilter.
        _view = new ListCollectionView(Rows);
        // "Group" must match the GeoRow property name, so the groups shown use the same value the
        // category filter tests.
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        _view.Filter = MatchesFilter;
        ListGeo.ItemsSource = _view;

        UpdateEmptyState();
        UpdateFooter();
        Loaded += (_, _) => TxtSearch.Focus();
    }

    public List<GeoRow> Rows { get; }

    private bool MatchesFilter(object obj)
    {
        if (obj is not GeoRow row)
        {
            return false;
        }
        // An empty Tag (the «Все» button) turns the category filter off. Other tags must equal the
        // group names, ignoring case.
        if (_activeCategory.Length > 0 && !string.Equals(row.Group, _activeCategory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var q = (TxtSearch?.Text ?? "").Trim();
        if (q.Length == 0)
        {
            return true;
        }
        return row.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || row.Hint.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || row.Token.Contains(q, StringComparison.OrdinalIgnoreCase)
            || row.Group.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private void RefreshFilter()
    {
        if (_view is null)
        {
            return;
        }
        _view.Refresh();
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        if (TxtEmpty is null)
        {
            return;
        }
        // This is reached only once _view is set: from the constructor after it is assigned, or
        // from RefreshFilter after its null check.
        TxtEmpty.Visibility = _view!.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Итог множественного выбора — в одной строке и на кнопке.
    /// </summary>
    private void UpdateFooter()
    {
        if (TxtNote is null)
        {
            return;
        }
        // Counts rows hidden by the current filter too, since Apply returns them as well.
        var chosen = Rows.Count(r => r.Checked);
        TxtNote.Text = chosen > 0
            ? $"Выбрано списков: {chosen}. Сайты и IP попадут в свои разделы (между ними действует «И»)."
            : "Списки с меткой IP добавятся в раздел IP-адресов, остальные — в раздел сайтов.";
        BtnApply.Content = chosen > 0 ? $"Применить · {chosen}" : "Применить";
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshFilter();
    }

    private void Cat_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.RadioButton rb || rb.Tag is not string cat)
        {
            return;
        }
        _activeCategory = cat;
        RefreshFilter();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Раскладывает выбранное по возвращаемым спискам: сайты — в domain,
    /// IP — в IP. Код, который звал окно, решает, класть их в один раздел или в разные.
    /// </summary>
    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Rows hidden by search or category are still included, as are preselected rows left
        // checked. With nothing checked the result is still true, with both lists empty.
        foreach (var row in Rows.Where(r => r.Checked))
        {
            if (row.Entry.IsIp)
            {
                SelectedIps.Add(row.Entry.Token);
            }
            else
            {
                SelectedDomains.Add(row.Entry.Token);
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

    /// <summary>Строка окна: запись из каталога + отметка.</summary>
    public sealed class GeoRow : INotifyPropertyChanged
    {
        private bool _checked;

        public GeoRow(GeoEntry entry, bool isChecked)
        {
            Entry = entry;
            _checked = isChecked;
        }

        public GeoEntry Entry { get; }

        public string Group => Entry.Group;
        public string Title => Entry.Title;
        public string Token => Entry.Token;
        public string Hint => Entry.Hint;
        public string KindLabel => Entry.IsIp ? "IP" : "Сайты";
        public Visibility HintVisibility => string.IsNullOrWhiteSpace(Entry.Hint)
            ? Visibility.Collapsed : Visibility.Visible;

        public bool Checked
        {
            get => _checked;
            set
            {
                // No event fires when the value is unchanged. The constructor sets the field
                // directly, so preselected rows raise no event either.
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
