using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Teltaren.Core.Signatures;

/// <summary>
/// Il database delle firme in uso, salvato nella cartella dati. <see cref="Current"/> si legge da
/// più thread: ogni aggiornamento costruisce un database nuovo e lo scambia in un colpo.
/// </summary>
public sealed class SignatureStore
{
    private readonly string _path;
    private readonly ILogger _log;
    private readonly object _apply = new();
    /// <summary>
    /// Volatile so readers on other threads see a swapped database without the lock.
    /// </summary>
    private volatile SignatureDatabase _current = SignatureDatabase.Empty;

    public SignatureStore(TeltarenOptions options, ILogger<SignatureStore>? log = null)
    {
        _path = Path.Combine(options.DataDirectory, "signatures.json");
        _log = log ?? NullLogger<SignatureStore>.Instance;
        try
        {
            // Merging into Empty adopts the saved file's version and signatures.
            if (File.Exists(_path) &&
                JsonSerializer.Deserialize<SignatureFile>(File.ReadAllText(_path), SignatureDatabase.Json) is { } saved)
                _current = SignatureDatabase.Empty.Merge(saved);
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException)
        {
            _log.LogWarning("Database delle firme illeggibile, si riparte da zero: {Message}", e.Message);
        }
    }

    public SignatureDatabase Current => _current;

    /// <summary>Aggiunge un aggiornamento incrementale; uno non più nuovo non cambia nulla.</summary>
    public void Apply(SignatureFile update)
    {
        // Serialises updates only; readers of Current never take this lock.
        lock (_apply)
        {
            // Applying the same or an older update twice changes nothing.
            if (update.Version <= _current.Version) return;
            var next = _current.Merge(update);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temporary file and moving it over means signatures.json is never left
            // half-written.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(next.ToFile(), SignatureDatabase.Json));
            File.Move(_path + ".tmp", _path, overwrite: true);
            // Swapped only after the write succeeds. If writing throws, Current keeps the old
            // database.
            _current = next;
            _log.LogInformation("Firme aggiornate alla versione {Version}: {Hashes} hash, {Patterns} pattern",
                next.Version, next.HashCount, next.Patterns.Count);
        }
    }
}
