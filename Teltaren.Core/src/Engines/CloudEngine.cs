using System.Collections.Concurrent;
using Teltaren.Core.Cloud;
using Teltaren.Core.Protection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Teltaren.Core.Engines;

/// <summary>
/// Motore basato su reputazione nel cloud: interroga una API HTTP che incrocia gli
/// hash con database di minacce e un modello di IA, e invia al cloud i campioni
/// eseguibili o script che nessun motore ha riconosciuto.
/// Se il cloud non è raggiungibile si prosegue con i motori locali.
/// </summary>
public sealed class CloudEngine : IBatchDetectionEngine
{
    private readonly CloudClient _client;
    private readonly TeltarenOptions _options;
    private readonly ILogger _log;
    // Verdetto e momento: i "non trovato" decadono in fretta, quelli veri durano.
    private readonly ConcurrentDictionary<string, (LookupResult Result, DateTimeOffset At)> _cache = new();
    /// <summary>Durata in cache di un verdetto vero.</summary>
    static readonly TimeSpan CacheTtl = TimeSpan.FromHours(6);
    /// <summary>Un "non trovato" va richiesto di nuovo presto.</summary>
    static readonly TimeSpan UnknownCacheTtl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Hashes already sent, or being sent, during this process's lifetime. TryAdd lets only one
    /// caller submit a given hash, and a failed send removes the hash so a later batch can retry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _submitted = new();

    /// <summary>
    /// Estensioni su cui vale la pena chiedere al cloud. Fuori da questo elenco
    /// (manuali PDF, icone, risorse di programmi) la query è traffico sprecato.
    /// </summary>
    static readonly HashSet<string> InterestingExtensions = new()
    {
        ".exe", ".dll", ".sys", ".scr", ".com", ".pif", ".cpl", ".ocx",
        ".msi", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".hta", ".lnk", ".jar", ".docm", ".xlsm", ".pptm",
    };

    /// <summary>Script e pacchetti eseguibili che si possono inviare come campione.</summary>
    static readonly HashSet<string> SubmittableScripts = new()
    {
        ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".jar", ".msi", ".lnk",
    };

    /// <summary>Verifica della firma Authenticode: restituisce il firmatario o null.</summary>
    public Func<string, string?> ValidSigner { get; init; } = Authenticode.ValidSigner;

    public CloudEngine(CloudClient client, TeltarenOptions options, ILogger<CloudEngine>? log = null)
    {
        _client = client;
        _options = options;
        _log = log ?? NullLogger<CloudEngine>.Instance;
    }

    /// <summary>
    /// Può un file finire al cloud? Solo PE e script o pacchetti eseguibili:
    /// non archivi, documenti, icone o media.
    /// </summary>
    public static bool IsSubmittable(FileContext f)
        => f.IsPortableExecutable || SubmittableScripts.Contains(f.Extension);

    /// <summary>
    /// A PE file is looked up whatever its extension, so a renamed executable still reaches the
    /// cloud.
    /// </summary>
    public static bool IsInteresting(FileContext f) =>
        InterestingExtensions.Contains(f.Extension)
        || (f.Length >= 2 && f.IsPortableExecutable);

    public string Name => "Cloud";
    public bool IsAvailable => _client.IsConfigured;

    public Task<IReadOnlyList<Detection>> InspectBatchAsync(IReadOnlyList<FileContext> files, CancellationToken ct)
        => InspectBatchAsync(files, ct, priority: false);

    /// <summary>
    /// Con priority=true la query usa la corsia prioritaria del backend, per i
    /// verdetti chiesti a mano.
    /// </summary>
    public async Task<IReadOnlyList<Detection>> InspectBatchAsync(
        IReadOnlyList<FileContext> files, CancellationToken ct, bool priority)
    {
        // Without a configured client, nothing is hashed and no query is made.
        if (!IsAvailable || files.Count == 0) return Array.Empty<Detection>();

        // Una sola query per hash: il verdetto vale per tutte le copie dello stesso file.
        var byHash = new Dictionary<string, List<FileContext>>();
        foreach (var f in files)
        {
            if (!IsInteresting(f)) continue;
            var hash = await f.GetSha256Async(ct);
            // Lookup results are stored under the lowercased hash. These keys must be in the same
            // form, or the lookup of results further down misses them.
            if (!byHash.TryGetValue(hash, out var list)) byHash[hash] = list = [];
            list.Add(f);
        }
        if (byHash.Count == 0) return Array.Empty<Detection>();

        // Cache del verdetto per hash: il costo vero sono i round trip a internet.
        // I "non trovato" scadono prima dei verdetti veri.
        var now = DateTimeOffset.UtcNow;
        var results = new Dictionary<string, LookupResult>();
        var missing = new List<string>();
        foreach (var hash in byHash.Keys)
        {
            // An Unknown verdict expires after 30 minutes and any other after 6 hours. For
            // example, an Unknown cached 40 minutes ago is queried again, while a Malicious one
            // cached 5 hours ago is reused.
            if (_cache.TryGetValue(hash, out var hit)
                && now - hit.At < (hit.Result.Verdict == CloudVerdict.Unknown ? UnknownCacheTtl : CacheTtl))
                results[hash] = hit.Result;
            else
                missing.Add(hash);
        }

        if (missing.Count > 0)
        {
            // Network errors and timeouts are logged and swallowed, leaving those hashes without a
            // result. A cancellation from the caller's token is not caught and propagates.
            try
            {
                // Hash di cui almeno una copia eseguibile, fuori da un archivio, ha una firma valida.
                var signed = missing.Where(h => byHash[h].Any(f => !f.IsArchiveEntry && f.IsPortableExecutable
                        && ValidSigner(f.Path) is not null))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The signer check is run only for hashes that need a query. Hashes missing from
                // the reply get no cache entry, so they are queried again on the next batch.
                foreach (var r in await _client.LookupAsync(missing, ct, signed, priority))
                {
                    var h = r.Sha256.ToLowerInvariant();
                    results[h] = r;
                    // The timestamp is the start of the batch, not the moment the reply arrived.
                    _cache[h] = (r, now);
                }
            }
            catch (Exception ex)
            when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            { _log.LogWarning("Cloud non raggiungibile, continuo con i motori locali: {Message}", ex.Message); }
        }

        var detections = new List<Detection>();
        foreach (var (hash, group) in byHash)
        {
            // If there is no result, because the lookup failed or the hash was not returned,
            // result is null and is treated like Unknown.
            results.TryGetValue(hash, out var result);
            switch (result?.Verdict)
            {
                case CloudVerdict.PotentiallyUnwanted:
                    foreach (var f in group)
                        detections.Add(Detection.Create(f, result.ThreatName ?? "Cloud.Malware",
                            Severity.PotentiallyUnwanted, $"{Name}:{result.Source ?? "teltaren"}"));
                    break;
                case CloudVerdict.Malicious:
                    foreach (var f in group)
                        detections.Add(Detection.Create(f, result.ThreatName ?? "Cloud.Malware",
                            Severity.Malicious, $"{Name}:{result.Source ?? "teltaren"}"));
                    break;
                // This comes after PotentiallyUnwanted and Malicious, so an AI score never
                // downgrades those verdicts. P0 formats 0.873 as about 87%.
                case not null when result.AiScore is double score:
                    foreach (var f in group)
                        detections.Add(Detection.Create(f, $"IA.Sospetto ({score:P0} probabilità di malware)",
                            Severity.Suspicious, $"{Name}:ia"));
                    break;
                case null or CloudVerdict.Unknown:
                    // Only the first copy is considered. If it is an archive entry or too large,
                    // the other copies of the same hash are not tried.
                    await MaybeSubmitAsync(group[0], hash, ct);
                    break;
                // A known verdict with no AI score produces no detection.
                default: break;
            }
        }
        return detections;
    }

    /// <summary>
    /// I campioni che nessuno riconosce servono ad addestrare il motore di IA.
    /// Limiti di invio e deduplicazione sono lato server: qui si evitano solo le
    /// richieste inutili.
    /// </summary>
    async Task MaybeSubmitAsync(FileContext file, string hash, CancellationToken ct)
    {
        var opts = _options.Cloud;
        if (!opts.SubmitUnknownSamples) return;
        if (file.IsArchiveEntry || file.Length > opts.MaxSubmitSizeBytes) return;
        if (!IsSubmittable(file)) return;                 // icone, manuali, archivi: rumore per l'addestramento
        // This runs after the cheap checks, so skipped files never mark the hash as submitted.
        if (!_submitted.TryAdd(hash, 0)) return;

        try
        {
            await _client.SubmitSampleAsync(file, ct);
            _log.LogInformation("Campione sconosciuto inviato al cloud: {Path} ({Hash})", file.Path, hash);
        }
        catch (Exception ex)
        when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Freeing the hash lets a later batch retry the send.
            _submitted.TryRemove(hash, out _);
            _log.LogWarning("Invio campione {Path} non riuscito: {Message}", file.Path, ex.Message);
        }
    }
}
