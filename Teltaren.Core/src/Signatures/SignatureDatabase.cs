/*
 * Keeps one immutable set of signatures in memory: hashes in a dictionary keyed by SHA-256 without
 * regard to case, and patterns compiled once in the constructor. Merge never changes the instance;
 * it builds a new database from the current contents plus an update. ToFile turns the database
 * back into the record that is serialised with the shared Json options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltaren.Core.Signatures;

/// <summary>Database delle firme in memoria: immutabile, si sostituisce intero a ogni aggiornamento.</summary>
public sealed class SignatureDatabase
{
    /// <summary>Le opzioni JSON del progetto: camelCase, indentato, enum come stringhe.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<string, HashSignature> _hashes;

    public SignatureDatabase(long version, IEnumerable<HashSignature> hashes, IEnumerable<PatternSignature> patterns)
    {
        Version = version;
        _hashes = new Dictionary<string, HashSignature>(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment, so a repeated SHA-256 keeps the last one seen; in Merge the update's
        // hashes come last and win.
        foreach (var h in hashes) _hashes[h.Sha256] = h;
        Patterns = patterns.Select(p => new CompiledPattern(p)).ToList();
    }

    public static SignatureDatabase Empty { get; } = new(0, [], []);

    public long Version { get; }
    public int HashCount => _hashes.Count;
    public IReadOnlyList<CompiledPattern> Patterns { get; }

    public HashSignature? FindHash(string sha256) => _hashes.GetValueOrDefault(sha256);

    /// <summary>Questo database con l'aggiornamento incrementale aggiunto.</summary>
    public SignatureDatabase Merge(SignatureFile update)
    {
        var patterns = Patterns.Select(p => p.Signature).ToList();
        // A stored pattern whose Name appears in the update is dropped, so the update replaces it.
        // With null update Patterns the comparison is false, so nothing is removed.
        patterns.RemoveAll(p => update.Patterns?.Any(u => u.Name == p.Name) == true);
        return new SignatureDatabase(update.Version,
            _hashes.Values.Concat(update.Hashes ?? []),
            patterns.Concat(update.Patterns ?? []));
    }

    public SignatureFile ToFile() =>
        new(Version, _hashes.Values.ToList(), Patterns.Select(p => p.Signature).ToList());
}
