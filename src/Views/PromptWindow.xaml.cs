/*
 * Provides one reusable modal window for four kinds of dialog: a legacy text prompt, a titled text
 * prompt, a multi-line "add link" box and a yes/no confirmation. The static Show* helpers create
 * the window through the private constructor and set up or hide controls for their mode. They then
 * attach an owner, run ShowDialog and return the trimmed text, null or a bool. The public
 * constructor leaves reading Value to its caller. The stored mode drives keyboard handling and the
 * checks in Accept, which is the only path that sets DialogResult to true.
 */
using System.Windows;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfKeyboard = System.Windows.Input.Keyboard;
using LiteVpn.Net;

namespace LiteVpn.Views;

public partial class PromptWindow : Window
{
    /// <summary>
    /// LegacyPrompt comes only from the public constructor; the other three modes come from the
    /// matching static helpers.
    /// </summary>
    private enum DialogMode { LegacyPrompt, Prompt, AddLink, Confirm }

    private readonly DialogMode _mode;

    /// <summary>Старый вызов для простого ввода.</summary>
    public PromptWindow(string label, string initialValue = "")
    {
        InitializeComponent();
        _mode = DialogMode.LegacyPrompt;
        TxtCaption.Text = "Луч";
        TxtHeading.Text = label;
        TxtLabel.Visibility = Visibility.Collapsed;
        TxtValue.Margin = new Thickness(0, 14, 0, 0);
        TxtValue.Text = initialValue;
        // Focusing and selecting on Loaded lets typing replace the initial value right away.
        Loaded += (_, _) => { TxtValue.Focus(); TxtValue.SelectAll(); };
    }

    private PromptWindow(DialogMode mode)
    {
        InitializeComponent();
        _mode = mode;
    }

    /// <summary>
    /// Raw, untrimmed text; the static helpers trim it before returning it.
    /// </summary>
    public string Value => TxtValue.Text;

    public static string? ShowAddLink(Window? owner)
    {
        var dlg = new PromptWindow(DialogMode.AddLink)
        {
            Title = "Добавить",
            Width = 480
        };
        AttachOwner(dlg, owner);
        dlg.TxtCaption.Text = "Луч · Добавить";
        dlg.TxtHeading.Text = "Добавить";
        dlg.TxtMessage.Text = "Вставьте ссылку на подписку или на один сервер.";
        dlg.TxtMessage.Visibility = Visibility.Visible;
        dlg.TxtLabel.Text = "Ссылка";
        dlg.TxtLabel.Visibility = Visibility.Visible;
        dlg.TxtValue.AcceptsReturn = true;
        dlg.TxtValue.TextWrapping = TextWrapping.Wrap;
        dlg.TxtValue.VerticalContentAlignment = VerticalAlignment.Top;
        dlg.TxtValue.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        dlg.TxtValue.MinHeight = 92;
        dlg.TxtValue.MaxHeight = 180;
        dlg.TxtValue.Padding = new Thickness(12, 10, 12, 10);
        dlg.TxtValue.Tag = "https://… или vless://…";
        dlg.TxtHint.Text =
            "Поддерживаются vless://, vmess://, trojan://, ss:// или URL подписки (https://…). " +
            "Несколько серверов можно вставить списком — по одному на строке.";
        dlg.TxtHint.Visibility = Visibility.Visible;
        dlg.BtnClipboard.Visibility = Visibility.Visible;
        dlg.BtnOk.Content = "Добавить";
        dlg.Loaded += (_, _) => dlg.TxtValue.Focus();
        // Returns the trimmed input after Accept, or null on cancel, Escape or closing the window.
        return dlg.ShowDialog() == true ? dlg.Value.Trim() : null;
    }

    public static bool ShowConfirm(Window? owner, string title, string message,
        string confirmLabel = "Продолжить", bool destructive = false, string cancelLabel = "Отмена")
    {
        var dlg = new PromptWindow(DialogMode.Confirm)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Луч" : title,
            Width = 460
        };
        AttachOwner(dlg, owner);
        dlg.TxtCaption.Text = "Луч";
        dlg.TxtHeading.Text = string.IsNullOrWhiteSpace(title) ? "Подтверждение" : title;
        dlg.TxtMessage.Text = message;
        dlg.TxtMessage.Visibility = Visibility.Visible;
        dlg.TxtLabel.Visibility = Visibility.Collapsed;
        dlg.TxtValue.Visibility = Visibility.Collapsed;
        dlg.BtnCancel.Content = cancelLabel;
        dlg.BtnOk.Content = confirmLabel;
        // The danger style is applied only if the resource can be found; otherwise the OK button
        // keeps its default style.
        if (destructive && dlg.TryFindResource("Btn.Danger") is Style danger)
            dlg.BtnOk.Style = danger;
        // Focuses OK so that Enter confirms; see Window_PreviewKeyDown.
        dlg.Loaded += (_, _) => dlg.BtnOk.Focus();
        return dlg.ShowDialog() == true;
    }

    public static string? ShowPrompt(Window? owner, string title, string prompt, string initial = "",
        string okLabel = "Сохранить")
    {
        var dlg = new PromptWindow(DialogMode.Prompt)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Луч" : title,
            Width = 450
        };
        AttachOwner(dlg, owner);
        dlg.TxtCaption.Text = "Луч";
        dlg.TxtHeading.Text = string.IsNullOrWhiteSpace(title) ? prompt : title;
        // A separate label appears only when the title is non-blank and differs from the prompt.
        // Otherwise the heading already shows the prompt, so the label is hidden and the text box
        // gets a top margin to fill its place.
        if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, prompt, StringComparison.Ordinal))
        {
            dlg.TxtLabel.Text = prompt;
            dlg.TxtLabel.Visibility = Visibility.Visible;
        }
        else
        {
            dlg.TxtLabel.Visibility = Visibility.Collapsed;
            dlg.TxtValue.Margin = new Thickness(0, 16, 0, 0);
        }
        dlg.TxtValue.Text = initial;
        dlg.BtnOk.Content = okLabel;
        dlg.Loaded += (_, _) => { dlg.TxtValue.Focus(); dlg.TxtValue.SelectAll(); };
        return dlg.ShowDialog() == true ? dlg.Value.Trim() : null;
    }

    private static void AttachOwner(Window dlg, Window? owner)
    {
        // A WPF window cannot take as owner a window that has not yet been shown, so an owner is
        // attached only once it is loaded. Otherwise the dialog is centred on the screen.
        if (owner != null && owner.IsLoaded)
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    private void Window_PreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        if (e.Key == WpfKey.Escape)
        {
            e.Handled = true;
            Cancel();
            return;
        }
        // In Confirm mode, Enter accepts from anywhere except the focused Cancel button, which is
        // left to handle Enter itself.
        if (e.Key == WpfKey.Enter && _mode == DialogMode.Confirm && !BtnCancel.IsKeyboardFocused)
        {
            e.Handled = true;
            Accept();
        }
    }

    private void TxtValue_KeyDown(object sender, WpfKeyEventArgs e)
    {
        if (e.Key != WpfKey.Enter) return;
        // In AddLink mode the box accepts returns for multi-line lists, so plain Enter adds a
        // newline and only Ctrl+Enter submits. In the other modes Enter submits.
        if (_mode == DialogMode.AddLink && (WpfKeyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            return;
        e.Handled = true;
        Accept();
    }

    private void TxtValue_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Clears a shown inline error as soon as the text is edited. The null check lets the
        // handler run even when TxtError is not yet assigned.
        if (TxtError != null && TxtError.Visibility == Visibility.Visible)
        {
            TxtError.Text = "";
            TxtError.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnClipboard_Click(object sender, RoutedEventArgs e)
    {
        string clip;
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // any failure becomes an inline error.
            clip = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
        }
        catch
        {
            ShowInlineError("Не удалось прочитать буфер обмена.");
            return;
        }
        if (string.IsNullOrWhiteSpace(clip))
        {
            ShowInlineError("Буфер обмена пуст. Скопируйте ссылку vless://, vmess://, trojan://, ss:// или URL подписки.");
            return;
        }
        // The pasted text replaces the box contents, and the caret moves to the end.
        TxtValue.Text = clip.Trim();
        TxtValue.CaretIndex = TxtValue.Text.Length;
        TxtValue.Focus();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e) => Accept();

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Cancel();

    private void Cancel()
    {
        DialogResult = false;
        Close();
    }

    private void ShowInlineError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = Visibility.Visible;
    }

    private void Accept()
    {
        if (_mode == DialogMode.AddLink)
        {
            // AddLink validation: blank input is rejected. Non-blank input passes if it looks like
            // a subscription URL or parses to at least one profile.
            var text = TxtValue.Text.Trim();
            if (text.Length == 0)
            {
                ShowInlineError("Вставьте ссылку: vless://, vmess://, trojan://, ss:// или URL подписки.");
                TxtValue.Focus();
                return;
            }
            if (!SubscriptionFetcher.LooksLikeUrl(text) && LinkParser.ParseMany(text).Profiles.Count == 0)
            {
                ShowInlineError("Не удалось распознать ссылку. Ожидается vless://, vmess://, trojan://, ss:// или URL подписки (https://…).");
                TxtValue.Focus();
                return;
            }
        }
        else if (_mode == DialogMode.Prompt && string.IsNullOrWhiteSpace(TxtValue.Text))
        {
            ShowInlineError("Введите непустое значение.");
            TxtValue.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
