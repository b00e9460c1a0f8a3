namespace Teltaren.Core.Signatures;

/// <summary>Firma per hash: lo SHA-256 del file intero.</summary>
public sealed record HashSignature(string Sha256, string Name, Severity Severity);

/// <summary>Firma per sequenza di byte, in esadecimale con "??" per un byte qualsiasi.</summary>
/// <param name="PeOnly">Vale solo sugli eseguibili PE.</param>
public sealed record PatternSignature(string Name, Severity Severity, string Pattern, bool PeOnly = false);

/// <summary>
/// Aggiornamento delle firme (o database intero salvato su disco): le firme aggiunte dopo la
/// versione chiesta, e la versione a cui porta.
/// </summary>
public sealed record SignatureFile(
    long Version,
    IReadOnlyList<HashSignature>? Hashes = null,
    IReadOnlyList<PatternSignature>? Patterns = null);
