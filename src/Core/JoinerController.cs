using System.Diagnostics;
using System.Text.RegularExpressions;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>
/// Компонент звонка (<c>core/desktop-joiner.exe</c>) для режима «Списки»: входит в звонок по
/// ссылке и поднимает локальный SOCKS5, через который ядро шлёт трафик.
/// </summary>
public sealed partial class JoinerController(ILog log)
{
    private static string Exe => Path.Combine(Paths.CoreDir, "desktop-joiner.exe");

    /// <summary>Необязательный файл компонента на месте.</summary>
    public static bool IsInstalled => File.Exists(Exe);

    private readonly object _gate = new();
    private Process? _proc;
    private TaskCompletionSource<bool>? _ready;
    private bool _tunnelDead;
    private bool _captchaOpen;
    private string? _lastError;

    /// <summary>Порт локального SOCKS5; 0 — не готов.</summary>
    public int SocksPort { get; private set; }
    public JoinerFailure LastFailure { get; private set; }

    /// <summary>Сервис просит капчу; адрес локальной страницы проверки.</summary>
    public event Action<string>? CaptchaRequired;
    public event Action? CaptchaFinished;
    /// <summary>Компонент завершился сам после входа в звонок: причина и текст для человека.</summary>
    public event Action<JoinerFailure, string>? Died;

    /// <summary>Входит в звонок; true — SOCKS5 готов (<see cref="SocksPort"/>).</summary>
    public async Task<bool> StartAsync(JoinerLink link, AppSettings settings)
    {
        await StopAsync();
        SocksPort = 0;
        LastFailure = JoinerFailure.None;
        if (!IsInstalled)
        {
            LastFailure = JoinerFailure.NotInstalled;
            log.App(LogLevel.Error, "Компонент звонка не установлен (нет core/desktop-joiner.exe).");
            return false;
        }

        var psi = XrayController.CoreProcess(
            ["--platform", link.Platform.ToString().ToLowerInvariant(), "--link", link.Value, "--name", settings.WhitelistName], Exe);
        if (settings.WhitelistVideoMode) psi.ArgumentList.Add("--video");

        var proc = new Process { StartInfo = psi };
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _tunnelDead = false;
            _captchaOpen = false;
            _lastError = null;
            try { proc.Start(); }
            catch (Exception ex)
            {
                LastFailure = JoinerFailure.Other;
                log.App(LogLevel.Error, "Не удалось запустить компонент звонка: " + ex.Message);
                proc.Dispose();
                return false;
            }
            _proc = proc;
            _ready = ready;
        }
        log.App(LogLevel.Info, $"Вход в звонок {JoinerLink.DisplayName(link.Platform)}…");
        _ = Task.WhenAll(Pump(proc, proc.StandardOutput), Pump(proc, proc.StandardError))
            .ContinueWith(_ => OnExit(proc), TaskScheduler.Default);
        return await ready.Task;
    }

    /// <summary>Выходит из звонка; <see cref="Died"/> при этом не приходит.</summary>
    public async Task StopAsync()
    {
        Process? proc;
        lock (_gate)
        {
            proc = _proc;
            _proc = null;
            _ready?.TrySetResult(false);
            _ready = null;
        }
        SocksPort = 0;
        if (proc == null) return;
        try
        {
            if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            await proc.WaitForExitAsync().ConfigureAwait(false);
        }
        catch { /* уже завершился */ }
        proc.Dispose();
        log.App(LogLevel.Info, "Компонент звонка остановлен.");
    }

    private async Task Pump(Process proc, StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
                OnLine(proc, line);
        }
        catch { /* поток закрыт при остановке */ }
    }

    private void OnLine(Process proc, string raw)
    {
        var msg = JoinerMessages.Rewrite(raw);
        var line = JoinerMessages.Strip(raw);
        var idx = line.IndexOf(JoinerMessages.ReadyMarker, StringComparison.OrdinalIgnoreCase);
        var port = idx >= 0 && PortRegex().Match(line[idx..]) is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
        TaskCompletionSource<bool>? ready;
        lock (_gate)
        {
            // Строки остановленного процесса не трогают нового.
            if (proc != _proc) return;
            ready = _ready;
            if (msg?.Level == LogLevel.Error) _lastError = msg.Value.Text;
            if (JoinerMessages.IsTunnelDeadHint(line) || line.Contains("tunnel lost", StringComparison.OrdinalIgnoreCase))
                _tunnelDead = true;
            else if (line.Contains(JoinerMessages.SwappedMarker, StringComparison.OrdinalIgnoreCase))
                _tunnelDead = false;
            if (port > 0) SocksPort = port;
        }
        if (msg is { } shown) log.App(shown.Level, shown.Text);
        if (port > 0) ready?.TrySetResult(true);
        if (JoinerMessages.CaptchaUrl(line) is { } url)
        {
            _captchaOpen = true;
            CaptchaRequired?.Invoke(url);
        }
        if (line.Contains(JoinerMessages.CaptchaSolvedMarker, StringComparison.OrdinalIgnoreCase))
        {
            _captchaOpen = false;
            CaptchaFinished?.Invoke();
        }
    }

    private void OnExit(Process proc)
    {
        int code;
        try { proc.WaitForExit(); code = proc.ExitCode; }
        catch { code = -1; }
        bool starting, captchaOpen;
        lock (_gate)
        {
            // Остановлен нами — не смерть.
            if (proc != _proc) return;
            _proc = null;
            SocksPort = 0;
            LastFailure = _tunnelDead ? JoinerFailure.TunnelLost : JoinerFailure.Other;
            // До готовности это провал входа, его ждёт StartAsync, а не смерть.
            starting = _ready?.TrySetResult(false) == true;
            _ready = null;
            captchaOpen = _captchaOpen;
            _captchaOpen = false;
        }
        proc.Dispose();
        log.App(LogLevel.Warning, $"Компонент звонка завершился (код {code}).");
        // Капча так и не пройдена: окно проверки и карточка закрываются, как после прохождения.
        if (captchaOpen) CaptchaFinished?.Invoke();
        if (!starting)
            Died?.Invoke(LastFailure, LastFailure == JoinerFailure.TunnelLost
                ? "Связь со звонком потеряна." : _lastError ?? $"Компонент звонка завершился (код {code}).");
    }

    [GeneratedRegex(@":(\d+)")]
    private static partial Regex PortRegex();
}
