using LiteVpn.Core;
using LiteVpn.Models;
using Xunit;

namespace LiteVpn.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("luch-diag-").FullName;

    public DiagnosticsTests() => Paths.DataDirOverride = _dir;

    public void Dispose()
    {
        Paths.DataDirOverride = null;
        Directory.Delete(_dir, recursive: true);
    }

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
}
