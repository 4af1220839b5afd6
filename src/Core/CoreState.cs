namespace LiteVpn.Core;

/// <summary>Состояние процесса ядра.</summary>
public enum CoreState
{
    Stopped,
    Starting,
    Connecting,
    Running,
    Paused,
    Stopping,
    Failed,
}

/// <summary>Почему ядро не запустилось.</summary>
public enum CoreFailure
{
    None,
    /// <summary>Имя адаптера TUN занято.</summary>
    TunNameTaken,
}

/// <summary>Почему joiner звонка не работает.</summary>
public enum JoinerFailure
{
    None,
    NotInstalled,
    TunnelLost,
    Other,
}

/// <summary>Журнал программы.</summary>
public interface ILog
{
    void App(Models.LogLevel level, string message);
    void Core(string raw);
    void Flush();
}
