using System.Text.Json;
using LiteVpn.Core;
using LiteVpn.Models;

namespace LiteVpn.Services;

/// <summary>Всё состояние программы: настройки, серверы, подписки, наборы правил, журнал и ядро.</summary>
public sealed class AppState
{
    public AppSettings Settings { get; private set; } = new();
    public List<ProfileItem> Profiles { get; private set; } = [];
    public List<SubscriptionItem> Subscriptions { get; private set; } = [];
    /// <summary>Встроенные наборы есть всегда, поэтому список не бывает пустым.</summary>
    public List<RoutingProfile> Routings { get; private set; } = DefaultRouting.BuildAll();

    public LogService Log { get; } = new();
    public XrayController Core { get; }
    public ConnectionStages Stages { get; } = new();
    public JoinerController Joiner { get; }

    /// <summary>Ссылка на звонок для режима «Списки»; только в памяти.</summary>
    public JoinerLink? WhitelistLink { get; set; }

    /// <summary>Когда ссылка на звонок впервые пошла в дело; только в памяти.</summary>
    public DateTime? WhitelistLinkSince { get; set; }
    /// <summary>Начало текущего входа в звонок; только в памяти.</summary>
    public DateTime? WhitelistStartedAt { get; set; }

    public AppState()
    {
        Core = new(Log);
        Joiner = new(Log);
    }

    public ProfileItem? ActiveProfile => Profiles.FirstOrDefault(p => p.Id == Settings.ActiveProfileId);

    /// <summary>Выбранный набор, а если его нет — «Всё, кроме России» или первый из списка.</summary>
    public RoutingProfile ActiveRouting =>
        Routings.FirstOrDefault(r => r.Id == Settings.ActiveRoutingId)
        ?? Routings.FirstOrDefault(r => r.Id == DefaultRouting.IdExceptRu)
        ?? Routings[0];

    /// <summary>Читает файлы данных; повреждённый файл откладывается в сторону, вместо него — значения по умолчанию.</summary>
    public void Load()
    {
        Settings = Storage.Load(Paths.SettingsFile, () => new AppSettings());
        Profiles = Storage.Load(Paths.ProfilesFile, () => new List<ProfileItem>());
        Subscriptions = Storage.Load(Paths.SubscriptionsFile, () => new List<SubscriptionItem>());
        Routings = Storage.Load(Paths.RoutingFile, DefaultRouting.BuildAll);

        // A built-in set missing from the file comes back at its own place in the default order.
        var defaults = DefaultRouting.BuildAll();
        for (int i = 0; i < defaults.Count; i++)
            if (!Routings.Any(r => r.Id == defaults[i].Id))
                Routings.Insert(Math.Min(i, Routings.Count), defaults[i]);
    }

    public void SaveAll()
    {
        SaveSettings();
        SaveProfiles();
        SaveSubscriptions();
        SaveRoutings();
    }

    public void SaveSettings() => Storage.Save(Paths.SettingsFile, Settings);
    public void SaveProfiles() => Storage.Save(Paths.ProfilesFile, Profiles);
    public void SaveSubscriptions() => Storage.Save(Paths.SubscriptionsFile, Subscriptions);
    public void SaveRoutings() => Storage.Save(Paths.RoutingFile, Routings);

    /// <summary>Встроенный набор, правила которого отличаются от заводских.</summary>
    public static bool IsRestorable(RoutingProfile routing) =>
        routing.IsBuiltIn && Original(routing) is { } original
        && JsonSerializer.Serialize(routing.Rules) != JsonSerializer.Serialize(original.Rules);

    /// <summary>Возвращает встроенному набору заводские правила на месте; true — восстановлен.</summary>
    public bool RestoreBuiltIn(RoutingProfile routing)
    {
        if (!routing.IsBuiltIn || Original(routing) is not { } original) return false;
        routing.Name = original.Name;
        routing.Description = original.Description;
        routing.DomainStrategy = original.DomainStrategy;
        routing.Rules = original.Rules;
        SaveRoutings();
        return true;
    }

    static RoutingProfile? Original(RoutingProfile routing) =>
        DefaultRouting.BuildAll().FirstOrDefault(d => d.Id == routing.Id);
}
