/*
 * Runs WPF startup in a fixed order. A mover-only launch is handled first and exits. Then global
 * exception hooks are installed, the single-instance mutex is taken (a relaunch may wait for the
 * old process), and the rename handoff is checked, before state, theme, proxy recovery, startup
 * logging and the main window. On exit the core and joiner are stopped before the system proxy is
 * turned off, then settings are saved and the log flushed. The static State is read by other code,
 * and tests set it through InitForTests without running OnStartup.
 */
using System.Windows;

namespace LiteVpn;

public partial class App : Application
{
    /// <summary>
    /// The "Global\" prefix places the named mutex in the machine-wide namespace, so instances in
    /// different sessions also see each other.
    /// </summary>
    private const string SingleInstanceMutex = "Global\\LiteVPN.SingleInstance";
    private static Mutex? _instanceMutex;

    public static bool ConnectRequested { get; private set; }

    public static bool IsTestMode { get; set; }
    public static Services.AppState State { get; private set; } = null!;

    /// <summary>
    /// Marks test mode and injects a prepared state, so tests get a State without running
    /// OnStartup.
    /// </summary>
    public static void InitForTests(Services.AppState state)
    {
        IsTestMode = true;
        State = state;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Запуск для переезда: переносит папку и выходит. До всего остального.
        var moveRequest = Services.Rename.ParseMoveRequest(e.Args);
        // A mover launch only relocates the folder, so it exits before the mutex, hooks or state
        // are set up.
        if (moveRequest is not null)
        {
            try { Services.Rename.RunAsMover(moveRequest); }
            catch (Exception ex) { HandleFatal(ex, "переезд"); }
            Shutdown();
            return;
        }

        // Any argument beginning with "--relaunch", including "--relaunch-connect", counts as a
        // relaunch, which lets TakeOver wait for the previous instance.
        var relaunched = e.Args.Any(a => a.StartsWith("--relaunch", StringComparison.Ordinal));
        ConnectRequested = e.Args.Contains("--relaunch-connect");
        var renamed = e.Args.Contains("--renamed");

        // These hooks are installed before State exists, so HandleFatal has to cope with a null
        // State.
        DispatcherUnhandledException += (_, args) =>
        {
            HandleFatal(args.Exception, "UI");
            args.Handled = true; // процесс продолжает работу
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            HandleFatal(args.ExceptionObject as Exception, "domain");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            HandleFatal(args.Exception, "task");
            args.SetObserved();
        };

        // With initiallyOwned true, only a newly created mutex is owned at once; otherwise
        // ownership comes only from TakeOver.
        _instanceMutex = new Mutex(true, SingleInstanceMutex, out var createdNew);
        if (!createdNew && !TakeOver(relaunched))
        {
            MessageBox.Show(
                $"«{Core.AppInfo.Name}» уже запущен. Значок приложения — в трее, рядом с часами.",
                Core.AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // A true result means another process continues the work and this one exits. Otherwise the
        // outcome carries a settled flag and a message that is logged further down.
        if (Services.Rename.Handoff(e.Args, out var outcome))
        {
            Shutdown();
            return;
        }
        if (outcome.Settled) Services.Rename.MarkDone();
        // Leftover mover files are cleaned on every normal start, not only after a rename has
        // settled.
        Services.Rename.CleanupMovers();

        State = new Services.AppState();
        State.Load();
        Net.UpdateService.CleanupAfterUpdate();
        Services.Theme.Apply(State.Settings.Theme);
        ApplyRenderingMode();

        // Если прошлый запуск упал, не убрав системный прокси, — возвращаем исходные настройки.
        if (Net.SystemProxy.RestoreIfCrashed())
            State.Log.App(Models.LogLevel.Warning, "Обнаружено аварийное завершение прошлого запуска: системный прокси восстановлен.");
        State.Log.App(Models.LogLevel.Info, $"{Core.AppInfo.Name} {Core.AppInfo.Version} запущен. " +
            $"Режим хранения: {(Core.Paths.IsPortable ? "портативный" : "пользовательский")}, " +
            $"данные: {Core.Paths.DataDir}");
        if (Core.Paths.DataDirWasMigrated)
            State.Log.App(Models.LogLevel.Info,
                $"Настройки и серверы перенесены из старой папки {Core.AppInfo.LegacyName} в {Core.Paths.DataDir}.");
        if (Core.Paths.StrandedDataDir is { Length: > 0 } stranded)
            State.Log.App(Models.LogLevel.Warning,
                $"Найден второй набор настроек: {stranded}. Сейчас используется {Core.Paths.DataDir}. " +
                "Так получалось, когда программу запускали то от администратора, то обычно. " +
                "Нужные файлы можно перенести оттуда вручную при закрытой программе.");
        if (renamed)
            State.Log.App(Models.LogLevel.Info,
                $"Программа переехала на новое имя: теперь это «{Core.AppInfo.Name}», {Environment.ProcessPath}. " +
                "Автозапуск и ярлыки обновлены.");
        else if (outcome.Message.Length > 0)
            State.Log.App(Models.LogLevel.Warning, outcome.Message);
        // Writes the startup entries out before the window is built.
        State.Log.Flush();

        var window = new Views.MainWindow();
        MainWindow = window;
        if (State.Settings.StartMinimized)
            window.StartHidden();
        else
            window.Show();
        window.QueueStartupTasks(); // нагрузку — после того как окно отрисовано
    }

    // При перезапуске ждём, пока прежний процесс освободит мьютекс.
    private static bool TakeOver(bool relaunched)
    {
        // A plain second launch never waits and is refused at once.
        if (!relaunched) return false;
        // Waits up to 10 seconds. An abandoned mutex means the old process ended without releasing
        // it, but this process now owns it, so that counts as success.
        try { return _instanceMutex!.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { return true; }
        catch { return false; }
    }

    // Программная отрисовка — по настройке или когда аппаратного ускорения нет.
    private void ApplyRenderingMode()
    {
        try
        {
            // The high word of Tier is the WPF rendering tier, and tier 0 means no hardware
            // acceleration.
            if (State.Settings.SoftwareRendering
                || System.Windows.Media.RenderCapability.Tier >> 16 == 0)
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
                State.Log.App(Models.LogLevel.Info, "Включена программная отрисовка интерфейса.");
            }
        }
        catch { }
    }

    /// <summary>
    /// Called from any thread by the global hooks. Logging and crash.log writes are best effort,
    /// and the warning box is shown even when they fail.
    /// </summary>
    private static void HandleFatal(Exception? ex, string origin)
    {
        var message = ex?.ToString() ?? "неизвестная ошибка";
        try
        {
            State?.Log.App(Models.LogLevel.Error, $"Необработанная ошибка ({origin}): {message}");
            State?.Log.Flush();
            File.AppendAllText(Path.Combine(Core.Paths.LogDir, "crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{origin}] {message}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* логгер мог не успеть создаться */ }
        MessageBox.Show(
            $"Произошла ошибка, но «{Core.AppInfo.Name}» продолжит работу.\n\n{ex?.Message}\n\n" +
            $"Подробности сохранены в logs\\crash.log",
            Core.AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each step has its own try, so a failure cannot skip the rest. The connection (core and
        // call joiner) is stopped before the proxy is disabled, and settings are saved before the
        // final flush.
        try { State?.Core.StopAsync().GetAwaiter().GetResult(); } catch { }
        try { State?.Joiner.StopAsync().GetAwaiter().GetResult(); } catch { }
        // The proxy is turned off only after the connection is stopped, and only if it is
        // currently active.
        try { if (Net.SystemProxy.IsActive) Net.SystemProxy.Disable(); } catch { }
        try { State?.SaveAll(); } catch { }
        try { State?.Log.Flush(); } catch { }
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
