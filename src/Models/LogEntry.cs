namespace LiteVpn.Models;

/// <summary>Порядок важен: None &lt; Error &lt; Warning &lt; Info &lt; Debug.</summary>
public enum LogLevel
{
    None,
    Error,
    Warning,
    Info,
    Debug,
}

public enum LogSource
{
    App,
    Core,
}

/// <summary>Одна запись журнала сообщений.</summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, LogSource Source, string Message)
{
    /// <summary>Метка уровня фиксированной ширины для файла журнала.</summary>
    public string LevelText => Level switch
    {
        LogLevel.Error => "ERROR",
        LogLevel.Warning => "WARN ",
        LogLevel.Info => "INFO ",
        LogLevel.Debug => "DEBUG",
        _ => "     ",
    };

    public string TimeText => Time.ToString("HH:mm:ss");
}
