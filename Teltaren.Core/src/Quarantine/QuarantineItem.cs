/*
 * Immutable records for a quarantined file's details and for the outcome of a removal attempt,
 * whose item and error may be null.
 */
namespace Teltaren.Core.Quarantine;

/// <summary>A quarantined item's record.</summary>
public sealed record QuarantineItem(
    Guid Id,
    string OriginalPath,
    string ThreatName,
    string Sha256,
    long Size,
    DateTimeOffset QuarantinedAt);

public sealed record RemovalResult(RemovalOutcome Outcome, QuarantineItem? Item, string? Error);
