namespace Teltaren.Core;

public enum ScanKind
{
    Quick,
    Full,
    Custom,
}

/// <summary>Avanzamento di una scansione in corso.</summary>
public sealed class ScanProgress
{
    /// <summary>
    /// Updated under the scan lock. Progress listeners receive copies made by Snapshot, never this
    /// instance.
    /// </summary>
    public long FilesScanned { get; set; }
    public long FilesSkipped { get; set; }
    public long BytesScanned { get; set; }
    public string? CurrentPath { get; set; }
    public int Detections { get; set; }
}

/// <summary>Esito di una scansione, salvato nella cartella dei report.</summary>
public sealed record ScanReport(
    Guid Id,
    ScanKind Kind,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    long FilesScanned,
    long FilesSkipped,
    IReadOnlyList<Detection> Detections,
    bool Cancelled);
