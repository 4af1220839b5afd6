using System.Net;
using LiteVpn.Core;
using LiteVpn.Models;
using Xunit;

namespace LiteVpn.Tests;

public sealed class DiagnosticsTests : TempDataDirTest
{
    [Fact]
    public void MissingCoreAndGeoFilesAreReported()
    {
        Assert.False(File.Exists(Paths.XrayExe));

        var items = Diagnostics.Run(new AppSettings());

        var core = items.Single(i => i.Title == "Ядро Xray");
        Assert.False(core.Ok);
        Assert.Contains(Paths.XrayExe, core.Detail);
        Assert.False(items.Single(i => i.Title == "Базы маршрутизации").Ok);
    }

    [Fact]
    public void HostsRedirectsToNowhereAndOwnAddressAsDnsServerAreReported()
    {
        var hosts = Path.Combine(_dir, "hosts");
        File.WriteAllLines(hosts,
        [
            "# 0.0.0.0 commented.example",
            "127.0.0.1 localhost",
            "::1 localhost.localdomain",
            "10.0.0.5 intranet.example",
            "0.0.0.0 www.youtube.com x.com # blocked",
            "  127.0.0.2\tads.example",
        ]);

        var item = DnsCheck.CheckHosts(hosts);

        Assert.False(item.Ok);
        Assert.StartsWith("перенаправляет сайты в никуда: www.youtube.com, x.com, ads.example.", item.Detail);
        var own = IPAddress.Parse("192.168.1.5");
        Assert.StartsWith("192.168.1.5 — совпадает с собственным адресом адаптера «Ethernet»",
            DnsCheck.FindSelfIpDnsProblem("Ethernet", [IPAddress.Loopback, own], [IPAddress.Parse("8.8.8.8"), own]));
        Assert.Null(DnsCheck.FindSelfIpDnsProblem("Ethernet", [own], [IPAddress.Parse("8.8.8.8")]));
    }
}
