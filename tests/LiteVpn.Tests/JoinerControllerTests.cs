using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

/// <summary>Режим «Списки» через stubs/desktop-joiner.exe, положенный туда, где программа его ищет.</summary>
public sealed class JoinerControllerTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("luch-joiner-").FullName;
    private readonly string _exe = Path.Combine(Paths.CoreDir, "desktop-joiner.exe");
    private readonly AppState _state;

    public JoinerControllerTests()
    {
        Paths.DataDirOverride = _data;
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        Directory.CreateDirectory(Paths.CoreDir);
        File.Copy(Path.Combine(dir, "stubs", "desktop-joiner.exe"), _exe, overwrite: true);
        _state = new AppState();
    }

    public void Dispose()
    {
        _state.Joiner.StopAsync().Wait();
        Paths.DataDirOverride = null;
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task CallMode_LinkOfEachPlatform_JoinerGivesSocksPort()
    {
        Assert.Equal(WhitelistPlatform.WbStream, JoinerLink.Parse("Заходи: https://stream.wb.ru/room/abc123 — жду", WhitelistPlatform.Vk)!.Platform);
        Assert.Equal(WhitelistPlatform.Dion, JoinerLink.Parse("https://dion.vc/event/my-call", WhitelistPlatform.Vk)!.Platform);
        var link = JoinerLink.Parse("  vk.com/call/join/AbCdEf123, до встречи", WhitelistPlatform.WbStream)!;
        Assert.Equal((WhitelistPlatform.Vk, "https://vk.com/call/join/AbCdEf123", null), (link.Platform, link.Value, link.Warning));
        Assert.Null(JoinerLink.Parse("ссылки тут нет", WhitelistPlatform.Vk));

        Assert.True(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.InRange(_state.Joiner.SocksPort, 1, 65535);
        var profile = JoinerLink.AsProfile(link, _state.Joiner.SocksPort);
        Assert.Equal(("127.0.0.1", _state.Joiner.SocksPort), (profile.Address, profile.Port));
    }

    [Fact]
    public async Task Captcha_LocalPageRaisedThenSolved()
    {
        string? url = null;
        var finished = false;
        using var http = new HttpClient();
        // Окно программы открывает страницу; заглушка считает это пройденной проверкой.
        _state.Joiner.CaptchaRequired += u => { url = u; http.GetStringAsync(u).Wait(); };
        _state.Joiner.CaptchaFinished += () => finished = true;

        var link = JoinerLink.Parse("https://vk.com/call/join/captcha", WhitelistPlatform.Vk)!;
        Assert.True(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.StartsWith("http://127.0.0.1:", url);
        Assert.True(finished);
    }

    [Fact]
    public async Task TunnelLost_RaisesDied_MissingFile_NotInstalled()
    {
        var died = new TaskCompletionSource<JoinerFailure>();
        _state.Joiner.Died += (f, _) => died.TrySetResult(f);
        var link = JoinerLink.Parse("https://vk.com/call/join/tunnel-lost", WhitelistPlatform.Vk)!;
        Assert.True(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.Equal(JoinerFailure.TunnelLost, await died.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        File.Delete(_exe);
        Assert.False(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.Equal(JoinerFailure.NotInstalled, _state.Joiner.LastFailure);
    }
}
