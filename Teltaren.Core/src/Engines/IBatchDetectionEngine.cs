namespace Teltaren.Core.Engines;

/// <summary>
/// Batch detection engine — operates on a set of files at once instead of
/// one file at a time.
/// </summary>
public interface IBatchDetectionEngine
{
    string Name { get; }

    /// <summary>
    /// Scans the given files and returns detections.
    /// </summary>
    Task<IReadOnlyList<Detection>> InspectBatchAsync(IReadOnlyList<FileContext> files, CancellationToken ct);

    /// <param name="priority">
    /// True for a user-initiated scan, false for background work.
    /// The default implementation ignores it.
    /// </param>
    Task<IReadOnlyList<Detection>> InspectBatchAsync(IReadOnlyList<FileContext> files, CancellationToken ct, bool priority)
        => InspectBatchAsync(files, ct);
}
