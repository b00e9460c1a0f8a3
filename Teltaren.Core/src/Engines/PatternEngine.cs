/*
 * Detection engine that reports the first signature byte pattern found in a file. It reads
 * patterns from the store's current database on each call. It scans the full content, or only the
 * header when content is unavailable.
 */
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Engines;

/// <summary>
/// Confronta i pattern di byte delle firme con il contenuto del file
/// (o con la sola intestazione se il contenuto non è disponibile).
/// </summary>
public sealed class PatternEngine : IDetectionEngine
{
    private SignatureStore _store;

    public PatternEngine(SignatureStore store)
    {
        _store = store;
    }

    public string Name => "Pattern";
    public int Order => 20;

    public async ValueTask<Detection?> InspectAsync(FileContext file, CancellationToken ct)
    {
        var patterns = _store.Current.Patterns;
        // Empty files and an empty pattern set short-circuit without reading content.
        if (patterns.Count == 0 || file.Length == 0)
            return null;

        var content = await file.GetContentAsync(ct);
        if (content == null)
            content = file.Header.ToArray();

        var match = FindMatch(patterns, content, file.IsPortableExecutable);
        if (match == null)
            return null;

        return Detection.Create(file, match.Name, match.Severity, Name);
    }

    /// <summary>
    /// First match in list order wins. PeOnly signatures are skipped for files that are not
    /// portable executables.
    /// </summary>
    private static PatternSignature? FindMatch(
        IReadOnlyList<CompiledPattern> patterns, ReadOnlySpan<byte> data, bool isPe)
    {
        foreach (var p in patterns)
        {
            if (p.Signature.PeOnly && !isPe)
                continue;
            if (p.IsMatch(data))
                return p.Signature;
        }
        return null;
    }
}
