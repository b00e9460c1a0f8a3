namespace Teltaren.Core.Programs;

/// <summary>
/// One uninstall entry as read from the OS, before any state tracking.
/// </summary>
public sealed record RawProgram(
    string Id,
    string Name,
    string? Publisher,
    string? Version,
    string Scope,
    DateOnly? InstallDate,
    string? UninstallCommand,
    bool SystemComponent,
    bool IsUpdate);
