/*
 * Describes a running program; any CompanionReason value marks it a companion.
 */
namespace LiteVpn.Services;

public sealed record RunningApp(string FileName, string? FullPath, string DisplayName, int Instances)
{
    public string? CompanionReason { get; init; }
    public bool IsCompanion => CompanionReason is not null;
}
