using System.Text;
using System.Text.Json.Nodes;
using LiteVpn.Core;
using LiteVpn.Models;
using LiteVpn.Net;
using LiteVpn.Services;
using Xunit;

namespace LiteVpn.Tests;

public class AppsTests
{
    static readonly ProfileItem Server = LinkParser.ParseMany("trojan://secret@tr.example.com:8443#Trojan").Profiles[0];

    static RoutingProfile Routing() => new()
    {
        Name = "Свой",
        Rules =
        [
            new RoutingRuleItem { Remarks = "Банк", OutboundTag = "direct", Domain = ["domain:bank.example"] },
            new RoutingRuleItem { Remarks = "Всё остальное", OutboundTag = "proxy", Port = "0-65535" },
        ],
    };

    /// <summary>The user rules and gate rules as the builder emits them, after the service rules.</summary>
    static List<JsonNode> GateAndUserRules(AppGateMode mode)
    {
        var s = new AppSettings { AppsMode = mode, Apps = [new AppPick { File = "Chrome.exe", Enabled = true }] };
        var rules = XrayConfigBuilder.Build(Server, Routing(), s).Config["routing"]!["rules"]!.AsArray();
        return rules.Select(x => x!).SkipWhile(x => ((string)x["ruleTag"]!).StartsWith("svc-")).ToList();
    }

    static string[] Processes(JsonNode rule) => rule["process"]!.AsArray().Select(p => (string)p!).ToArray();

    [Fact]
    public void OnlySelectedPutsTunnelRulesInsideTheGate_AllExceptSendsTheListDirectFirst()
    {
        var only = GateAndUserRules(AppGateMode.OnlySelected);
        Assert.Equal(["u-0", "u-1", "u-1n", "u-1d", "gate-selected", "gate-selectedn", "gate-rest"], only.Select(x => (string)x["ruleTag"]!));
        Assert.Equal("direct", (string)only[0]["outboundTag"]!);
        Assert.Equal(("proxy", "direct"), ((string)only[1]["outboundTag"]!, (string)only[3]["outboundTag"]!));
        Assert.Contains("chrome.exe", Processes(only[1]));
        Assert.Null(only[3]["process"]);
        Assert.Equal(("direct", "tcp,udp"), ((string)only[^1]["outboundTag"]!, (string)only[^1]["network"]!));

        var except = GateAndUserRules(AppGateMode.AllExcept);
        Assert.Equal(["gate", "u-0", "u-1"], except.Select(x => (string)x["ruleTag"]!));
        Assert.Equal("direct", (string)except[0]["outboundTag"]!);
        Assert.Equal(["Chrome.exe", "chrome.exe"], Processes(except[0]));
    }

    /// <summary>A shortcut as Windows writes it: header, an empty item list, then link info with the target path.</summary>
    static byte[] Shortcut(string target, bool unicode)
    {
        var path = (unicode ? Encoding.Unicode : Encoding.ASCII).GetBytes(target + "\0");
        int infoHeader = unicode ? 36 : 28;
        var info = new byte[infoHeader + path.Length];
        BitConverter.GetBytes(info.Length).CopyTo(info, 0);
        BitConverter.GetBytes(infoHeader).CopyTo(info, 4);
        BitConverter.GetBytes(1).CopyTo(info, 8);
        BitConverter.GetBytes(infoHeader).CopyTo(info, unicode ? 28 : 16);
        path.CopyTo(info, infoHeader);
        var head = new byte[76 + 4];
        BitConverter.GetBytes(76).CopyTo(head, 0);
        BitConverter.GetBytes(3).CopyTo(head, 20);
        BitConverter.GetBytes((ushort)2).CopyTo(head, 76);
        return [.. head, .. info];
    }

    [Fact]
    public void RelatedProcessesShareTheInstallFolder_NotTheWholeHomeFolder()
    {
        static RunningApp App(string path) => new(Path.GetFileName(path), path, Path.GetFileName(path), 1);
        var all = new[] { App("/Users/bob/Downloads/Tool/helper.exe"), App("/Users/bob/Desktop/Other/other.exe"), App("/Users/bob/Downloads/x.exe") };

        Assert.Equal(["helper.exe"], ProcessScanner.FindRelated(App("/Users/bob/Downloads/Tool/tool.exe"), all).Select(a => a.FileName));
        Assert.DoesNotContain(ProcessScanner.FindRelated(App("/Users/bob/Desktop/y.exe"), all), a => a.FileName == "x.exe");
    }

    [Fact]
    public void ShortcutTargetIsReadFromItsLinkInfo()
    {
        Assert.Equal(@"C:\Program Files\Telegram Desktop\Telegram.exe", ShellLink.Parse(Shortcut(@"C:\Program Files\Telegram Desktop\Telegram.exe", unicode: false)));
        Assert.Equal(@"D:\Игры\Game.exe", ShellLink.Parse(Shortcut(@"D:\Игры\Game.exe", unicode: true)));
        Assert.Null(ShellLink.Parse(Encoding.ASCII.GetBytes(new string('x', 100))));
    }
}
