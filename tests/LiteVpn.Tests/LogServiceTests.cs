/*
 * Exercises LogService: app and core lines become LogEntry events and land in a per-day file under
 * Paths.LogDir. Recognised core lines are translated, access lines become ConnectionEvent, and a
 * repeated error pattern yields a single InterferenceHint. Trace mode and age-based Cleanup are
 * checked too.
 */
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public sealed class LogServiceTests : TempDataDirTest
{
    [Fact]
    public void AppAndTranslatedCoreLinesReachEntriesAndTheDaysFile()
    {
        var log = new LogService();
        var entries = new List<LogEntry>();
        log.Entry += entries.Add;
        var old = Path.Combine(Paths.LogDir, "litevpn-2000-01-01.log");
        File.WriteAllText(old, "");
        // Backdated 30 days so that Cleanup(7) counts it as older than the retention window.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));

        // A core-format line ending in "i/o timeout" is expected to reach subscribers with a
        // Russian translated message, not the raw text.
        log.Core("2025/01/01 12:00:00.000000 [Warning] [123] proxy/vless/outbound: failed: i/o timeout");
        log.App(LogLevel.Info, "Луч запущен.");

        Assert.Contains(entries, e => e.Source == LogSource.Core && e.Message.StartsWith("Истекло время ожидания ответа от сервера."));
        Assert.Contains(entries, e => e.Source == LogSource.App && e.Message == "Луч запущен.");
        // Daily file name is "litevpn-" plus today's date in yyyy-MM-dd.
        var day = Path.Combine(Paths.LogDir, $"litevpn-{DateTime.Today:yyyy-MM-dd}.log");
        Assert.Contains("Луч запущен.", File.ReadAllText(day));

        // Only files older than 7 days go. Today's file must survive.
        log.Cleanup(7);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(day));
    }

    [Fact]
    public void AccessLineRaisesConnection()
    {
        var log = new LogService();
        ConnectionEvent? seen = null;
        log.Connection += e => seen = e;

        // Host and port come from the "accepted" target, and the outbound tag from after "->"
        // inside the brackets.
        log.Core("2025/01/01 12:00:00.000000 from tcp:127.0.0.1:50123 accepted tcp:example.com:443 [mixed -> direct]");

        Assert.NotNull(seen);
        Assert.Equal(("example.com", 443, "direct"), (seen.Host, seen.Port, seen.Outbound));
    }

    [Fact]
    public void TraceGetsRawCoreLinesUntilTurnedOff()
    {
        var log = new LogService();
        // The raw line is recorded only while trace is on. The line after SetTrace(false) must not
        // reach TraceFile.
        log.SetTrace(true);
        log.Core("raw line one");
        log.SetTrace(false);
        log.Core("raw line two");

        var text = File.ReadAllText(log.TraceFile);
        Assert.Contains("raw line one", text);
        Assert.DoesNotContain("raw line two", text);
    }

    [Fact]
    public void RecognisedCoreLinesRaiseInterferenceOnce()
    {
        var log = new LogService();
        var hints = new List<InterferenceHint>();
        log.Interference += hints.Add;

        // Five identical REALITY errors must produce exactly one hint, so repeated lines do not
        // flood the user.
        for (int i = 0; i < 5; i++)
            log.Core("2025/01/01 12:00:00.000000 [Error] REALITY: processed invalid connection");

        var hint = Assert.Single(hints);
        Assert.False(string.IsNullOrEmpty(hint.Detail));
    }
}
