namespace Teltaren.Core.Programs;

/// <summary>
/// A program Teltaren has seen appear in the OS "installed programs" list.
/// </summary>
/// <param name="Removed">
/// Gone from the OS list while Teltaren was watching. The recent-activity list keeps the
/// entry — it is a log — but must never display a removed program as still installed.
/// </param>
public sealed record InstalledProgram(
    string Id,
    string Name,
    string? Publisher,
    string? Version,
    string Scope,
    DateTimeOffset FirstSeen,
    string? UninstallCommand,
    bool Bundled,
    IReadOnlyList<string> InstalledWith,
    bool Removed = false);
