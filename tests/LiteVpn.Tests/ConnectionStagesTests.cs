/*
 * Drives one ConnectionStages run through two passed stages, a tunnel probe that fails against an
 * unused port, and a Windows check that waits before failing. It then checks which stage the
 * summary anchors on and the texts Describe builds.
 */
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public class ConnectionStagesTests
{
    [Fact]
    public async Task FailedServerCheckAndConfirmedNoInternetAreWhatTheBeamShows()
    {
        var stages = new ConnectionStages();
        stages.Begin(ConnectStage.Core);
        stages.Ok(ConnectStage.Core);
        stages.Begin(ConnectStage.Channel);
        stages.Ok(ConnectStage.Channel);
        stages.Begin(ConnectStage.Server, "проверка ответа через туннель…");
        // Nothing listens on the probe port, as when the core does not forward it.
        var probe = await TunnelProbe.CheckAsync(ImportTests.FreeTcpPort());
        Assert.False(probe.Ok);
        // The probe's own detail and timing are recorded on the Server stage.
        stages.Fail(ConnectStage.Server, probe.Detail, probe.Ms);
        // The first "no internet" from Windows is not a verdict yet; the confirmed one fails.
        stages.Think(ConnectStage.Windows, "Windows пока не подтверждает интернет…");
        Assert.Equal("Ждём вердикта Windows", stages.Describe(ConnectStage.Windows, RunMode.Tun).StatusText);
        // An empty detail is enough, since Describe supplies the Windows body itself.
        stages.Fail(ConnectStage.Windows, "");

        // Passed counts the two Ok stages; the anchor stays on Server even though Windows failed
        // later.
        Assert.Equal((ConnectStage.Server, 2), (stages.AnchorStage, stages.Passed));
        var server = stages.Describe(ConnectStage.Server, RunMode.Tun);
        Assert.Equal("Ответ через туннель не пришёл: ядро не принимает проверочный запрос. Туннель не разорван, проверка повторится.", server.Body);
        Assert.StartsWith("Не пройдено", server.StatusText);
        Assert.StartsWith("Windows дважды ответила, что интернета нет.", stages.Describe(ConnectStage.Windows, RunMode.Tun).Body);
    }
}
