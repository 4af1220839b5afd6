using System.IO;
using System.Text.Json.Serialization;

namespace LiteVpn.Net;

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";

    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    public List<UpdateAsset> Assets { get; set; } = new();

    public string? Released { get; set; }

    public string? MinVersion { get; set; }

    public List<string> Notes { get; set; } = new();

    public List<string> Remove { get; set; } = new();

    /// <summary>
    /// Gives one bulleted line per note, e.g. ["A", "B"] gives "•  A" and "•  B" on separate lines.
    /// With no notes, a fixed placeholder is shown.
    /// </summary>
    [JsonIgnore]
    public string NotesText => Notes.Count > 0
        ? string.Join(Environment.NewLine, Notes.Select(n => "•  " + n))
        : "Описание изменений не указано.";
}

public sealed class UpdateAsset
{
    public string Name { get; set; } = "";

    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    /// <summary>Как показать файл в окне обновления. Пусто — берём имя файла.</summary>
    public string? Label { get; set; }

    public bool Optional { get; set; }

    /// <summary>
    /// A blank or whitespace Label falls back to the file part of Name, so "bin/x.dll" shows as
    /// "x.dll".
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Label)
        ? Path.GetFileName(Name)
        : Label;
}

public sealed record StagedFile(string Name, string TempPath, string Sha256);

/// <summary>Итог одной попытки обновить клиент.</summary>
public sealed record UpdateResult(UpdateState State, UpdateInfo? Info, string Message);

/// <summary>Итог проверки обновления.</summary>
public enum UpdateState
{
    UpToDate,
    Available,
    Failed,
}
