/*
 * Tests the joiner ("Lists") mode end to end: the stub desktop-joiner.exe is copied into
 * Paths.CoreDir, and a fresh AppState's Joiner is started with links parsed by JoinerLink. The
 * first test chains the joiner's SOCKS port into Core.StartAsync and reads the written
 * config.json. The others drive the captcha and failure paths through the CaptchaRequired,
 * CaptchaFinished and Died events and LastFailure. Each test gets its own temp data directory from
 * TempDataDirTest.
 */
using System.Text.Json.Nodes;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

/// <summary>Режим «Списки» через stubs/desktop-joiner.exe, положенный туда, где программа его ищет.</summary>
public sealed class JoinerControllerTests : TempDataDirTest
{
    /// <summary>
    /// Path where the program looks for the joiner. The constructor puts the stub here, and some
    /// tests delete it to simulate a missing install.
    /// </summary>
    private readonly string _exe = Path.Combine(Paths.CoreDir, "desktop-joiner.exe");
    private readonly AppState _state;

    public JoinerControllerTests()
    {
        Directory.CreateDirectory(Paths.CoreDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "desktop-joiner.exe"), _exe, overwrite: true);
        // AppState is created after the stub is in place, so its Joiner finds the executable.
        _state = new AppState();
    }

    public override void Dispose()
    {
        // Both processes are stopped before their executables are deleted, so no running process
        // holds those files.
        _state.Core.StopAsync().Wait();
        _state.Joiner.StopAsync().Wait();
        File.Delete(_exe);
        File.Delete(Paths.XrayExe);
        base.Dispose();
    }

    [Fact]
    public async Task CallMode_LinkOfEachPlatform_JoinerGivesSocksPort()
    {
        // The platform detected from the URL wins over the fallback argument, and surrounding text
        // before and after the link is ignored.
        Assert.Equal(WhitelistPlatform.WbStream, JoinerLink.Parse("Заходи: https://stream.wb.ru/room/abc123 — жду", WhitelistPlatform.Vk)!.Platform);
        Assert.Equal(WhitelistPlatform.Dion, JoinerLink.Parse("https://dion.vc/event/my-call", WhitelistPlatform.Vk)!.Platform);
        var link = JoinerLink.Parse("  vk.com/call/join/AbCdEf123, до встречи", WhitelistPlatform.WbStream)!;
        Assert.Equal((WhitelistPlatform.Vk, "https://vk.com/call/join/AbCdEf123", null), (link.Platform, link.Value, link.Warning));
        // Text with no recognisable link gives null rather than a link on the fallback platform.
        Assert.Null(JoinerLink.Parse("ссылки тут нет", WhitelistPlatform.Vk));

        Assert.True(await _state.Joiner.StartAsync(link, _state.Settings));
        // The stub reports the SOCKS port it listens on, so the port is only known after
        // StartAsync succeeds.
        var port = _state.Joiner.SocksPort;
        Assert.InRange(port, 1, 65535);

        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "xray.exe"), Paths.XrayExe, overwrite: true);
        var settings = _state.Settings.Clone();
        settings.Mode = RunMode.Whitelist;
        // Random port in 20000–39999 so parallel or repeated runs are unlikely to collide.
        settings.LocalPort = 20000 + Random.Shared.Next(20000);
        // AsProfile wraps the joiner's port as a server profile. The joiner port is also passed on
        // so the core config can route through it.
        Assert.True(await _state.Core.StartAsync(JoinerLink.AsProfile(link, port), _state.ActiveRouting, settings, _state.Profiles.ToList(), port));
        var main = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.DataDir, "config.json")))!["outbounds"]![0]!;
        // The main outbound must be a socks proxy pointing at exactly the joiner's port.
        Assert.Equal(("socks", port), ((string?)main["protocol"], (int)main["settings"]!["servers"]![0]!["port"]!));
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
        // The assertion runs right after StartAsync, so CaptchaFinished must already have fired
        // when the start completes.
        Assert.True(finished);
    }

    [Fact]
    public async Task Captcha_JoinerEndingUnsolved_FinishesTheCaptcha()
    {
        // A TaskCompletionSource is used because, here, CaptchaFinished may arrive after
        // StartAsync has already returned false. The wait is capped at 10 seconds.
        var finished = new TaskCompletionSource();
        _state.Joiner.CaptchaFinished += () => finished.TrySetResult();

        var link = JoinerLink.Parse("https://vk.com/call/join/captcha-expired", WhitelistPlatform.Vk)!;
        Assert.False(await _state.Joiner.StartAsync(link, _state.Settings));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task TunnelLost_RaisesDied_MissingFile_NotInstalled()
    {
        var died = new TaskCompletionSource<JoinerFailure>();
        // The second event argument is ignored. Only the failure kind is checked.
        _state.Joiner.Died += (f, _) => died.TrySetResult(f);
        var link = JoinerLink.Parse("https://vk.com/call/join/tunnel-lost", WhitelistPlatform.Vk)!;
        // Start succeeds first, and the lost tunnel is reported later through Died rather than as
        // a failed start.
        Assert.True(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.Equal(JoinerFailure.TunnelLost, await died.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        File.Delete(_exe);
        // With the executable gone, the start fails immediately and LastFailure records
        // NotInstalled.
        Assert.False(await _state.Joiner.StartAsync(link, _state.Settings));
        Assert.Equal(JoinerFailure.NotInstalled, _state.Joiner.LastFailure);
    }
}
