using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace LiteVpn.Core;

/// <summary>Виртуальный адаптер TUN в списке сетевых интерфейсов Windows.</summary>
public static partial class TunAdapter
{
    /// <summary>Есть ли адаптер с таким именем (без учёта регистра).</summary>
    public static bool Exists(string name)
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Новое имя вместо занятого: «Luch» → «Luch2» → «Luch3», пропуская имеющиеся адаптеры.</summary>
    public static string Next(string name)
    {
        var m = NumberedRegex().Match(name);
        var stem = m.Success ? m.Groups["stem"].Value : name;
        var n = m.Success && int.TryParse(m.Groups["n"].Value, out var k) ? k : 1;
        string next;
        do next = $"{stem}{++n}";
        while (Exists(next));
        return next;
    }

    [GeneratedRegex(@"^(?<stem>.*?)(?<n>\d+)$")]
    private static partial Regex NumberedRegex();
}
