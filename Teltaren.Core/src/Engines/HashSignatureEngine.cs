using Teltaren.Core.Signatures;

namespace Teltaren.Core.Engines;

/// <summary>
/// Engine locale più rapido: confronta l'hash SHA-256 contro la lista di firme nota.
/// Un solo lookup su una hash table, nessuna lettura del contenuto del file oltre
/// all'hashing.
/// </summary>
public sealed class HashSignatureEngine : IDetectionEngine
{
    public string Name => "Firme";

    // È il motore più economico: va eseguito per primo.
    public int Order => 10;
    private readonly SignatureStore _store;

    public HashSignatureEngine(SignatureStore store) => _store = store;

    public async ValueTask<Detection?> InspectAsync(FileContext file, CancellationToken ct)
    {
        // Current is read once, so the empty check and the lookup use the same database instance.
        var db = _store.Current;
        // With no hashes loaded, the file is not even hashed.
        if (db.HashCount == 0) return null;

        var hash = await file.GetSha256Async(ct);
        var sig = db.FindHash(hash);
        return sig is null ? null : Detection.Create(file, sig.Name, sig.Severity, Name);
    }
}
