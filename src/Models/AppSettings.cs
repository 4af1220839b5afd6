/*
 * Models the program's saved settings: the run modes and other choice lists, the program and
 * subscription entries, and one flat settings class whose property initializers supply the values
 * a new instance starts with. RunModeExtensions groups the modes so that Whitelist counts as both
 * a TUN mode and a joiner mode, while Tun is only a TUN mode. Clone gives a snapshot whose lists
 * are separate from the live object, and WithMode builds on Clone to change only the mode.
 */
namespace LiteVpn.Models;

/// <summary>Режим работы.</summary>
public enum RunMode
{
    /// <summary>«Обычный»: системный прокси Windows.</summary>
    SystemProxy,
    /// <summary>«Полный»: виртуальный адаптер.</summary>
    Tun,
    /// <summary>«Списки»: трафик через звонок (joiner), поверх TUN.</summary>
    Whitelist,
    /// <summary>«Только порт».</summary>
    Manual,
}

/// <summary>
/// UsesTun is true for Tun and Whitelist, and UsesJoiner only for Whitelist; SystemProxy and Manual
/// are false in both, so a new mode gets neither behavior unless it is added here.
/// </summary>
public static class RunModeExtensions
{
    /// <summary>Режим поднимает виртуальный адаптер.</summary>
    public static bool UsesTun(this RunMode mode) => mode is RunMode.Tun or RunMode.Whitelist;

    /// <summary>Режим идёт через joiner звонка.</summary>
    public static bool UsesJoiner(this RunMode mode) => mode == RunMode.Whitelist;
}

/// <summary>Какие программы идут через VPN.</summary>
public enum AppGateMode
{
    All,
    OnlySelected,
    AllExcept,
}

public enum AppTheme
{
    /// <summary>Как в Windows.</summary>
    Negotiated,
    Light,
    Dark,
}

/// <summary>Платформа звонка для режима «Списки».</summary>
public enum WhitelistPlatform
{
    WbStream,
    Vk,
    Dion,
}

public enum AppPickerSource
{
    Running,
    Installed,
}

/// <summary>Одна программа из списка «Приложения».</summary>
public sealed class AppPick
{
    public string File { get; set; } = "";
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>Подписка на список серверов.</summary>
public sealed class SubscriptionItem
{
    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits with no hyphens or braces, so each new
    /// subscription starts with its own compact Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string Remarks { get; set; } = "";
    public bool UpdateViaProxy { get; set; }
    public long TrafficUsed { get; set; }
    public long? TrafficTotal { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUpdate { get; set; }
}

/// <summary>Настройки программы (файл настроек).</summary>
public sealed class AppSettings
{
    public RunMode Mode { get; set; } = RunMode.SystemProxy;
    public int LocalPort { get; set; } = 10808;
    public bool AllowLan { get; set; }
    public bool EnableSniffing { get; set; } = true;
    public bool SniffRouteOnly { get; set; } = true;
    public bool BlockQuic { get; set; }
    public bool EnableFragment { get; set; }
    public bool EnableMux { get; set; }
    public int MuxConcurrency { get; set; } = 8;
    public bool EnableStats { get; set; } = true;
    public string TunName { get; set; } = "Luch";
    public int TunMtu { get; set; } = 9000;
    public bool TunIpv6 { get; set; }
    public bool BlockDnsLeak { get; set; } = true;
    public string DirectDns { get; set; } = "77.88.8.8";
    public string RemoteDns { get; set; } = "https://1.1.1.1/dns-query";
    public string BootstrapDns { get; set; } = "1.1.1.1";
    public LogLevel LogLevel { get; set; } = LogLevel.Warning;
    public bool DebugTrace { get; set; }
    public AppGateMode AppsMode { get; set; } = AppGateMode.All;
    public List<AppPick> Apps { get; set; } = [];
    public bool V1MigrationDismissed { get; set; }
    public AppTheme Theme { get; set; } = AppTheme.Negotiated;
    public bool SoftwareRendering { get; set; }
    public bool StartMinimized { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool ConnectOnStart { get; set; }
    public bool CheckUpdates { get; set; } = true;
    public bool Autostart { get; set; }
    public bool WarnAboutInterference { get; set; } = true;
    public bool RestoreInterferenceOnDisconnect { get; set; } = true;
    public List<string> InterferenceStoppedByUs { get; set; } = [];
    public string ActiveProfileId { get; set; } = "";
    /// <summary>
    /// This is the same built-in set that AppState.ActiveRouting falls back to when the stored Id
    /// matches no set.
    /// </summary>
    public string ActiveRoutingId { get; set; } = Services.DefaultRouting.IdExceptRu;
    public WhitelistPlatform WhitelistPlatform { get; set; } = WhitelistPlatform.WbStream;
    public string WhitelistName { get; set; } = "Гость";
    public bool WhitelistVideoMode { get; set; }
    public string GeoSourceUrl { get; set; } =
        "https://github.com/runetfreedom/russia-v2ray-rules-dat/releases/latest/download/{0}.dat";
    public DateTime? GeoLastUpdate { get; set; }
    public int LogRetentionDays { get; set; } = 7;
    public bool RoutingAdvancedView { get; set; }
    public string? SkippedVersion { get; set; }

    /// <summary>Независимый снимок для одной попытки подключения.</summary>
    public AppSettings Clone()
    {
        // MemberwiseClone copies every property, but both lists would still be shared with the
        // original; the next two lines replace them so that later edits to the live settings don't
        // reach the snapshot. Strings, numbers and enums need no such step.
        var copy = (AppSettings)MemberwiseClone();
        // Each AppPick is rebuilt field by field, because a copied list alone would still hold the
        // same AppPick objects, and toggling Enabled in one would show in the other. A property
        // added to AppPick must be added here as well.
        copy.Apps = Apps.Select(a => new AppPick { File = a.File, Path = a.Path, Title = a.Title, Enabled = a.Enabled }).ToList();
        copy.InterferenceStoppedByUs = [.. InterferenceStoppedByUs];
        return copy;
    }

    /// <summary>Копия с другим режимом.</summary>
    public AppSettings WithMode(RunMode mode)
    {
        // Going through Clone leaves the live settings untouched: WithMode(RunMode.Tun) on
        // settings in SystemProxy gives a Tun copy while the original stays in SystemProxy.
        var copy = Clone();
        copy.Mode = mode;
        return copy;
    }
}
