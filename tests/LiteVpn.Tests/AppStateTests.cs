using System.Text.Json;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public sealed class AppStateTests : TempDataDirTest
{
    [Fact]
    public void BrokenSettingsStartWithDefaultsAndAreQuarantined()
    {
        File.WriteAllText(Paths.SettingsFile, "{ \"LocalPort\": 1234, ");

        var state = new AppState();
        state.Load();

        Assert.Equal(new AppSettings().LocalPort, state.Settings.LocalPort);
        Assert.False(File.Exists(Paths.SettingsFile));
        var quarantined = Assert.Single(Directory.GetFiles(_dir, "settings.json.broken-*"), f => !f.EndsWith(".txt"));
        Assert.Contains("1234", File.ReadAllText(quarantined));
    }

    [Fact]
    public void SaveAndLoadKeepProfilesSubscriptionsAndRoutings()
    {
        var state = new AppState();
        state.Load();
        state.Profiles.Add(new ProfileItem { Remarks = "Хельсинки", Address = "example.com", Port = 443 });
        state.Subscriptions.Add(new SubscriptionItem { Url = "https://example.com/sub", Remarks = "Моя" });
        state.Routings.Add(new RoutingProfile { Name = "Свой", Rules = [new RoutingRuleItem { OutboundTag = "direct", Domain = ["example.org"] }] });
        state.Settings.ActiveProfileId = state.Profiles[0].Id;
        state.SaveSettings();
        state.SaveProfiles();
        state.SaveSubscriptions();
        state.SaveRoutings();

        var again = new AppState();
        again.Load();

        Assert.Equal("example.com", again.ActiveProfile?.Address);
        Assert.Equal("https://example.com/sub", Assert.Single(again.Subscriptions).Url);
        Assert.Equal(DefaultRouting.BuildAll().Count + 1, again.Routings.Count);
        Assert.Equal(["example.org"], again.Routings.Single(r => r.Name == "Свой").Rules[0].Domain!);
    }

    [Fact]
    public void RestoringAnEditedBuiltInSetGivesBackItsDefaultRules()
    {
        var state = new AppState();
        state.Load();
        var set = state.Routings.Single(r => r.Id == DefaultRouting.IdExceptRu);
        set.Rules.RemoveAt(0);
        state.SaveRoutings();

        Assert.True(AppState.IsRestorable(set));
        Assert.True(state.RestoreBuiltIn(set));

        Assert.Equal(JsonSerializer.Serialize(DefaultRouting.ExceptRu().Rules), JsonSerializer.Serialize(set.Rules));
        Assert.False(AppState.IsRestorable(set));
    }
}
