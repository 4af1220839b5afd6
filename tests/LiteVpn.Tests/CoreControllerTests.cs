using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

/// <summary>The core controller against the stand-in core, copied to where the program looks for its core.</summary>
public sealed class CoreControllerTests : TempDataDirTest
{
    readonly AppState _s;
    readonly ProfileItem _server = new() { Protocol = ProfileProtocol.Vless, Remarks = "Тест", Address = "127.0.0.1", Port = 443, Id2 = Guid.NewGuid().ToString() };

    public CoreControllerTests()
    {
        Directory.CreateDirectory(Paths.CoreDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "xray.exe"), Paths.XrayExe, overwrite: true);
        _s = new AppState();
        _s.Load();
        _s.Profiles.Add(_server);
        _s.Settings.ActiveProfileId = _server.Id;
        _s.Settings.Mode = RunMode.Manual;
        _s.Settings.LocalPort = 20000 + Random.Shared.Next(20000);
    }

    public override void Dispose()
    {
        _s.Core.StopAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("XRAY_STUB_EXIT", null);
        Environment.SetEnvironmentVariable("XRAY_STUB_TUN_TAKEN", null);
        File.Delete(Paths.XrayExe);
        base.Dispose();
    }

    Task<bool> ConnectAsync() =>
        _s.Core.StartAsync(_s.ActiveProfile!, _s.ActiveRouting, _s.Settings.Clone(), _s.Profiles.ToList(), 0);

    static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    [Fact]
    public async Task ConnectAndDisconnectInPortOnlyMode()
    {
        Assert.True(await ConnectAsync());
        Assert.Equal(CoreState.Running, _s.Core.State);
        var port = _s.Core.LocalPort;
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.DataDir, "config.json")))!;
        var mixed = config["inbounds"]!.AsArray().Single(i => (string?)i!["tag"] == "mixed")!;
        Assert.Equal(port, (int)mixed["port"]!);
        Assert.True(await EventuallyAsync(() => _s.Log.Snapshot().Any(e => e.Source == LogSource.Core && e.Message.StartsWith("Ядро Xray"))));

        await _s.Core.StopAsync();

        Assert.Equal(CoreState.Stopped, _s.Core.State);
        Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
    }

    [Fact]
    public async Task ServerCheckFailsWhenTheProbeTargetCannotBeReached()
    {
        Assert.True(await ConnectAsync());

        // The probe target can't be reached from these machines, so the core closes the probe
        // connection without an answer (within its 10 s dial, inside the check's own timeout).
        var probe = await TunnelProbe.CheckAsync(_s.Core.ProbePort, timeoutMs: 15000);

        Assert.False(probe.Ok);
        Assert.Equal("соединение закрыто без ответа", probe.Detail);
    }

    [Fact]
    public async Task CoreExitingByItselfRaisesCrashWithItsCode()
    {
        Environment.SetEnvironmentVariable("XRAY_STUB_EXIT", "3@1");
        var crashed = new TaskCompletionSource<int>();
        _s.Core.Crashed += code => crashed.TrySetResult(code);

        Assert.True(await ConnectAsync());

        Assert.Equal(3, await crashed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(CoreState.Failed, _s.Core.State);
    }

    [Fact]
    public async Task TakenAdapterNameIsReportedAsTunNameTaken()
    {
        Environment.SetEnvironmentVariable("XRAY_STUB_TUN_TAKEN", "1");
        _s.Settings.Mode = RunMode.Tun;
        var crashed = new TaskCompletionSource<int>();
        _s.Core.Crashed += code => crashed.TrySetResult(code);

        Assert.False(await ConnectAsync());

        await crashed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(CoreFailure.TunNameTaken, _s.Core.LastFailure);
    }

    [Fact]
    public async Task LiveTrafficReadsTheCoreCounters()
    {
        const int up = 300_000, down = 700_000;
        Assert.True(await ConnectAsync());
        // A local server takes the upload and answers with the download.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var peer = await server.AcceptTcpClientAsync();
            await peer.GetStream().ReadExactlyAsync(new byte[up]);
            await peer.GetStream().WriteAsync(new byte[down]);
        });

        // SOCKS5 through the core's mixed port: no authentication, CONNECT 127.0.0.1:serverPort.
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _s.Core.LocalPort);
        var stream = client.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        await stream.ReadExactlyAsync(new byte[2]);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(serverPort >> 8), (byte)serverPort });
        await stream.ReadExactlyAsync(new byte[10]);
        await stream.WriteAsync(new byte[up]);
        await stream.ReadExactlyAsync(new byte[down]);
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
        server.Stop();

        var sample = await CoreStats.QueryAsync(_s.Core.ApiPort);

        Assert.NotNull(sample);
        Assert.True(sample.UplinkBytes >= up && sample.DownlinkBytes >= down, sample.ToString());
    }

    [Fact]
    public async Task LiveApplyOnRunningCoreAndAfterStop()
    {
        Assert.True(await ConnectAsync());
        // A rule pinned to another saved server adds that server's outbound to the running core.
        var other = new ProfileItem { Protocol = ProfileProtocol.Trojan, Address = "127.0.0.2", Port = 443, Password = "x" };
        _s.Profiles.Add(other);
        var routing = _s.ActiveRouting;
        routing.Rules.Insert(0, new RoutingRuleItem { OutboundTag = OutboundTags.ForServer(other.Id), Domain = ["domain:example.org"] });

        var applied = await _s.Core.ApplyRoutingAsync(routing, _s.Settings, _s.Profiles.ToList());
        Assert.Equal(XrayController.ApplyKind.Applied, applied.Kind);

        // The DNS block can't be changed through the API, so that edit asks for a reconnect.
        var dnsChanged = _s.Settings.Clone();
        dnsChanged.RemoteDns = "https://8.8.8.8/dns-query";
        var restart = await _s.Core.ApplyRoutingAsync(routing, dnsChanged, _s.Profiles.ToList());
        Assert.Equal(XrayController.ApplyKind.NeedsRestart, restart.Kind);

        await _s.Core.StopAsync();
        var stopped = await _s.Core.ApplyRoutingAsync(routing, _s.Settings, _s.Profiles.ToList());
        Assert.Equal(XrayController.ApplyKind.NotRunning, stopped.Kind);
    }
}
