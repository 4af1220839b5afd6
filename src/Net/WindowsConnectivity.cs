using System.Reflection;
using System.Runtime.InteropServices;

namespace LiteVpn.Net;

/// <summary>
/// Вердикт самой Windows о доступе в интернет — Network List Manager, тот же источник, что у
/// значка сети в трее.
/// </summary>
public static class WindowsConnectivity
{
    /// <summary>Internet: true — есть, false — нет, null — Windows не ответила.</summary>
    public sealed record Verdict(bool? Internet, string Detail);

    // NLM_CONNECTIVITY
    const int Ipv4LocalNetwork = 0x20, Ipv4Internet = 0x40, Ipv6LocalNetwork = 0x200, Ipv6Internet = 0x400;

    public static Verdict Check()
    {
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!;
            var manager = Activator.CreateInstance(type)!;
            try
            {
                var connectivity = Convert.ToInt32(type.InvokeMember("GetConnectivity", BindingFlags.InvokeMethod, null, manager, null));
                if ((connectivity & (Ipv4Internet | Ipv6Internet)) != 0) return new(true, "Windows видит интернет");
                if ((connectivity & (Ipv4LocalNetwork | Ipv6LocalNetwork)) != 0) return new(false, "Windows видит только локальную сеть");
                return new(false, "Windows не видит сети");
            }
            finally { Marshal.ReleaseComObject(manager); }
        }
        catch
        {
            return new(null, "Windows не сообщила состояние сети");
        }
    }
}
