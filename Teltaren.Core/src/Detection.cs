namespace Teltaren.Core;

/// <summary>Un rilevamento. Per un'entry d'archivio il percorso è quello del contenitore.</summary>
public sealed record Detection(
    string Path,
    string ThreatName,
    Severity Severity,
    string Engine,
    string? Sha256,
    DateTimeOffset DetectedAt,
    string? ArchiveEntry = null)
{
    /// <summary>
    /// Sha256() hashes synchronously if no engine has asked for the hash yet.
    /// </summary>
    public static Detection Create(FileContext file, string threatName, Severity severity, string engine) =>
        new(file.Path, threatName, severity, engine, file.Sha256(), DateTimeOffset.UtcNow, file.EntryName);
}
