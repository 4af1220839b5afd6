namespace LiteVpn.Core;

/// <summary>
/// Папки и файлы программы. Данные лежат рядом с программой, если там есть папка <c>data</c>
/// (портативный режим), иначе — в профиле пользователя.
/// </summary>
public static class Paths
{
    /// <summary>Папка данных для тестов; null — обычный выбор.</summary>
    public static string? DataDirOverride { get; set; }

    public static string AppDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    public static string CoreDir => Path.Combine(AppDir, "core");
    public static string XrayExe => Path.Combine(CoreDir, "xray.exe");
    /// <summary>geoip.dat и geosite.dat лежат рядом с ядром: там xray их и ищет.</summary>
    public static string AssetsDir => CoreDir;

    static string PortableDir => Path.Combine(AppDir, "data");
    static string ProfileRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string ProfileDir => Path.Combine(ProfileRoot, "Luch");
    static string LegacyProfileDir => Path.Combine(ProfileRoot, AppInfo.LegacyName);

    public static bool IsPortable => DataDirOverride is null && Directory.Exists(PortableDir);

    /// <summary>При запуске данные перенесены из старой папки.</summary>
    public static bool DataDirWasMigrated { get; private set; }

    /// <summary>Второй набор данных в другом месте (портативный против профиля); null — нет.</summary>
    public static string? StrandedDataDir =>
        IsPortable && File.Exists(Path.Combine(ProfileDir, "settings.json")) ? ProfileDir : null;

    static string? _dataDir;

    public static string DataDir
    {
        get
        {
            var dir = DataDirOverride ?? (_dataDir ??= ChooseDataDir());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    static string ChooseDataDir()
    {
        if (Directory.Exists(PortableDir)) return PortableDir;
        // The legacy folder is moved once, when the new one does not exist yet.
        try
        {
            if (!Directory.Exists(ProfileDir) && Directory.Exists(LegacyProfileDir))
            {
                Directory.Move(LegacyProfileDir, ProfileDir);
                DataDirWasMigrated = true;
            }
        }
        catch { /* остаёмся со старыми данными на месте: новая папка создастся пустой */ }
        return ProfileDir;
    }

    public static string LogDir
    {
        get
        {
            var dir = Path.Combine(DataDir, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string RoutingFile => Path.Combine(DataDir, "routing.json");
    public static string ProfilesFile => Path.Combine(DataDir, "profiles.json");
    public static string SubscriptionsFile => Path.Combine(DataDir, "subscriptions.json");
}

public static class AppInfo
{
    public const string Name = "Луч";
    public const string LegacyName = "LiteVPN";
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
}
