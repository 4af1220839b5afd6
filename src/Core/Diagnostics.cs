/*
 * Runs the built-in health checks and returns one DiagItem per check, in a fixed order: core
 * executable, routing databases, data folder, local port, administrator rights, install path and
 * user environment. Every check adds exactly one item, except the install-path check, which adds
 * an item only when it finds a problem. CheckPort decides the port item by trying outcomes in
 * order until one matches. Format turns the finished list into text, one line per item, keeping
 * that order.
 */
using System.Net.Sockets;
using LiteVpn.Models;

namespace LiteVpn.Core;

/// <summary>Результат одной проверки самочувствия.</summary>
/// <param name="Ok">Всё ли в порядке.</param>
/// <param name="Title">Что проверяли.</param>
/// <param name="Detail">Что нашли — и что делать, если не в порядке.</param>
public sealed record DiagItem(bool Ok, string Title, string Detail);

/// <summary>Встроенная диагностика: почему ядро не запускается и не пускает дальше.</summary>
public static class Diagnostics
{
    /// <summary>Полный список проверок. Каждая отвечает на конкретный вопрос, а не «всё ли хорошо».</summary>
    public static List<DiagItem> Run(AppSettings settings)
    {
        var items = new List<DiagItem>();

        // --- ядро и правила маршрутизации -------------------------------------------------
        if (File.Exists(Paths.XrayExe))
        {
            // The threshold is 1 048 576 bytes (1 MiB). A file of that size or smaller is reported
            // as damaged, not found.
            var size = new FileInfo(Paths.XrayExe).Length;
            // The size uses integer division, so a file of 25.9 MiB is shown as 25 МБ.
            items.Add(size > 1_048_576
                ? new DiagItem(true, "Ядро Xray", $"найдено, {size / 1024 / 1024} МБ")
                : new DiagItem(false, "Ядро Xray", "файл подозрительно мал — вероятно, повреждён антивирусом"));
        }
        else
        {
            items.Add(new DiagItem(false, "Ядро Xray",
                $"не найдено: {Paths.XrayExe}. Обычно его удаляет антивирус — добавьте папку программы в исключения."));
        }

        var geoip = Path.Combine(Paths.AssetsDir, "geoip.dat");
        var geosite = Path.Combine(Paths.AssetsDir, "geosite.dat");
        // The item is Ok only when both files exist. A missing file triggers the failure text; the
        // size of the other file is not reported. Sizes are truncated to whole MiB, so a file
        // under 1 MiB shows 0.
        items.Add(File.Exists(geoip) && File.Exists(geosite)
            ? new DiagItem(true, "Базы маршрутизации", $"geoip {new FileInfo(geoip).Length / 1024 / 1024} МБ, " +
                                                       $"geosite {new FileInfo(geosite).Length / 1024 / 1024} МБ")
            : new DiagItem(false, "Базы маршрутизации",
                "geoip.dat / geosite.dat не найдены — правила по странам и спискам работать не будут"));

        // --- данные пользователя ------------------------------------------------------------
        items.Add(Directory.Exists(Paths.DataDir)
            ? new DiagItem(true, "Папка данных",
                $"{Paths.DataDir} ({(Paths.IsPortable ? "портативный режим" : "профиль пользователя")})")
            : new DiagItem(false, "Папка данных", $"нет доступа к {Paths.DataDir}"));

        // --- локальный порт -----------------------------------------------------------------
        items.Add(CheckPort(settings.LocalPort));

        // --- права --------------------------------------------------------------------------
        if (settings.Mode.UsesTun())
        {
            // Elevation caches this value through Lazy on first access, so it reflects the rights
            // the process started with.
            items.Add(Elevation.IsAdministrator
                ? new DiagItem(true, "Права администратора", "есть, режим TUN доступен")
                : new DiagItem(false, "Права администратора",
                    "режиму TUN нужны права администратора — при подключении появится запрос UAC"));
        }
        else
        {
            // In any mode where UsesTun is false, this item is always Ok.
            items.Add(new DiagItem(true, "Права администратора", "не требуются в режиме системного прокси"));
        }

        // --- нестандартные пути -------------------------------------------------------------
        if (Paths.AppDir.Any(c => c > 127))
        {
            // Any character above 127, meaning anything outside ASCII, triggers the warning. With
            // an all-ASCII path, no item is added.
            items.Add(new DiagItem(false, "Путь установки",
                "в пути есть не-латинские символы. Если возникнут проблемы, перенесите «Луч» в папку без кириллицы."));
        }

        // --- среда пользователя -------------------------------------------------------------
        items.Add(Interference.Describe(InterferenceScan.Now(false)));

        return items;
    }

    private static DiagItem CheckPort(int port)
    {
        // A free port ends the check here, without looking up an owner.
        if (FreePort.IsFree(port))
        {
            return new DiagItem(true, "Локальный порт", $"{port} свободен");
        }

        var owner = PortOwner.Find(port);
        // If no owner can be identified, the item fails and says the port will be chosen
        // automatically.
        if (owner == null)
        {
            return new DiagItem(false, "Локальный порт",
                $"{port} занят, но занявшую его программу определить не удалось. " +
                "«Луч» подберёт свободный порт автоматически.");
        }
        // IsOurCore is tested before IsUs, so if both flags are set, the core-specific message
        // wins.
        if (owner.IsOurCore)
        {
            return new DiagItem(true, "Локальный порт",
                $"{port} занят собственным ядром «Луча» — так и должно быть при подключении");
        }
        if (owner.IsUs)
        {
            return new DiagItem(true, "Локальный порт", $"{port} занят самим «Лучом»");
        }
        // The path is appended after Describe() only when it is known. Otherwise the sentence goes
        // straight on to the advice.
        return new DiagItem(false, "Локальный порт",
            $"{port} занят другой программой: {owner.Describe()}" +
            (owner.Path == null ? "" : $", {owner.Path}") +
            ". «Луч» подберёт свободный порт автоматически, но если это другой VPN-клиент — " +
            "лучше не держать два одновременно.");
    }

    /// <summary>Сводка текстом, по строке на проверку, для лога и буфера обмена.</summary>
    public static string Format(IEnumerable<DiagItem> items) =>
        string.Join(Environment.NewLine, items.Select(i => $"{(i.Ok ? "✓" : "✕")}  {i.Title}: {i.Detail}"));
}
