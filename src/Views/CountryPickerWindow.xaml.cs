/*
 * Shows a searchable list of server countries and returns the chosen country code in SelectedCode
 * with DialogResult true. The constructor sets the optional server caption, fills the list, then
 * selects and scrolls to the current code. Each change to the search text rebuilds the list.
 * Double-click, Enter and OK all go through Accept, which keeps the window open while nothing is
 * selected.
 */
using System.Windows;
using System.Windows.Input;
using LiteVpn.Services;

namespace LiteVpn.Views;

/// <summary>
/// Большое окно выбора страны сервера. Стран много, поэтому список с поиском;
/// окно передаёт только код страны.
/// </summary>
public partial class CountryPickerWindow : Window
{
    public sealed record Entry(string Code, string Name);

    /// <summary>
    /// Built once per window and never changed; ApplyFilter only builds filtered copies from it.
    /// </summary>
    private readonly List<Entry> _all = ServerCountry.All()
        .Select(x => new Entry(x.Iso, x.Name)).ToList();

    /// <summary>Выбранный код (ISO 3166-1 alpha-2) или "" — авто по адресу.</summary>
    public string SelectedCode { get; private set; } = "";

    public CountryPickerWindow(string? serverName, string currentCode)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(serverName))
        {
            TxtFor.Text = "для сервера «" + serverName + "»";
            TxtFor.Visibility = Visibility.Visible;
        }
        else
        {
            TxtFor.Text = "";
            TxtFor.Visibility = Visibility.Collapsed;
        }
        // The list must be filled before the current country is selected. With an empty search the
        // list source is _all itself, so the Entry found below is one of the list's own items.
        ApplyFilter();
        // Подсвечиваем и прокручиваем к текущей стране.
        ListCountries.SelectedItem = _all.FirstOrDefault(
            e => e.Code.Equals(currentCode, StringComparison.OrdinalIgnoreCase));
        if (ListCountries.SelectedItem is not null)
        {
            ListCountries.ScrollIntoView(ListCountries.SelectedItem);
        }
        Loaded += (_, _) => TxtSearch.Focus();
    }

    private void ApplyFilter()
    {
        // TxtSearch and TxtEmpty are null-checked because this can run while InitializeComponent
        // is still creating the controls.
        var q = (TxtSearch?.Text ?? "").Trim();
        // For example, the query "de" keeps an entry whose code is "DE", since codes are matched
        // ignoring case.
        var src = q.Length == 0 ? _all
            : _all.Where(e => e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                           || e.Code.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        ListCountries.ItemsSource = src;
        if (TxtEmpty is not null)
        {
            TxtEmpty.Visibility = src.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ListCountries_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Accept();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
        }
        else if (e.Key == Key.Enter && ListCountries.SelectedItem is Entry)
        {
            e.Handled = true;
            Accept();
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Accept();
    }

    private void Accept()
    {
        if (ListCountries.SelectedItem is not Entry chosen)
        {
            return;
        }
        SelectedCode = chosen.Code;
        DialogResult = true;
        Close();
    }

    private void BtnNone_Click(object sender, RoutedEventArgs e)
    {
        // An empty code still counts as a confirmed choice and means the country is picked
        // automatically by address.
        SelectedCode = "";
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
