using System.Diagnostics;
using System.Windows;
using LiteVpn.Core;
using LiteVpn.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LiteVpn.Views;

/// <summary>
/// Окно встроенного браузера со страницей проверки «я не робот» от компонента звонка. Одно на
/// программу: каждый новый запрос открывается в нём же. Без WebView2 страница открывается в
/// системном браузере.
/// </summary>
public sealed class CaptchaWindow : Window
{
    private readonly ILog _log;
    private readonly WebView2 _web = new()
    {
        CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Paths.DataDir, "webview2") },
    };

    /// <summary>Страница во встроенном окне — оно закроется само; false — открыта в системном браузере.</summary>
    public bool CanClose { get; private set; } = true;

    public CaptchaWindow(ILog log)
    {
        _log = log;
        Title = AppInfo.Name + " · проверка";
        Width = 480;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _web;
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess && _web.Source is { } url) Fallback(url.AbsoluteUri, e.InitializationException?.Message);
        };
    }

    /// <summary>Открывает окно на странице проверки или переводит уже открытое на новый адрес.</summary>
    public void Show(string url)
    {
        if (!CanClose) { Fallback(url, null); return; }
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex) { Fallback(url, ex.Message); return; }
        _web.Source = new Uri(url);
        Show();
        Activate();
    }

    private void Fallback(string url, string? why)
    {
        if (CanClose)
            _log.App(LogLevel.Warning, "Встроенный браузер недоступен" + (why is null ? "" : $" ({why})") + " — проверка откроется в системном браузере.");
        CanClose = false;
        Hide();
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { _log.App(LogLevel.Error, "Не удалось открыть браузер: " + ex.Message); }
    }

    /// <summary>Закрытие прячет окно: следующий запрос проверки откроется в нём же.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
