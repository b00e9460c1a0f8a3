using System.Threading.Channels;
using Teltaren.Core.Engines;
using Teltaren.Core.Protection;
using Teltaren.Core.Quarantine;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Teltaren.Core.Scanning;

/// <summary>
/// Orchestrazione di una scansione: enumera → per ogni file sceglie il motore → applica il verdetto
/// (quarantena / report al chiamante). Producer-consumer: l'enumerazione gira su un producer,
/// l'ispezione su <see cref="TeltarenOptions.Parallelism"/> worker, il cloud-lookup è raggruppato in lotti.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>Verdetto su un singolo file, prima del merge nello stato della scansione.</summary>
    private readonly record struct LocalResult(Detection? Detection, FileContext? File, IReadOnlyList<FileContext> ToCloud);

    /// <summary>
    /// A batch starts once this many candidates accumulate. The remainder is sent after the workers
    /// finish.
    /// </summary>
    private const int CloudBatchSize = 200;

    private readonly IReadOnlyList<IDetectionEngine> _engines;
    private readonly IBatchDetectionEngine? _cloud;
    private readonly QuarantineManager _quarantine;
    private readonly AllowList _allow;
    private readonly TeltarenOptions _options;
    private readonly ILogger _log;
    /// <summary>
    /// The whole array is swapped by SetExtraExclusions, so readers see the old or the new list,
    /// never a mix.
    /// </summary>
    private volatile string[] _excluded;
    private readonly string[] _baseExcluded;
    private readonly ArchiveScanner _archives;

    public ScanEngine(IEnumerable<IDetectionEngine> engines, QuarantineManager quarantine,
        AllowList allow, TeltarenOptions options, IBatchDetectionEngine? cloud = null, ILogger<ScanEngine>? log = null,
        ArchiveScanner? archives = null)
    {
        _archives = archives ?? new ArchiveScanner(options);
        // Sorted by Order: RunEnginesAsync keeps the first non-Malicious hit, so the order decides
        // which one is reported.
        _engines = engines.OrderBy(e => e.Order).ToArray();
        _quarantine = quarantine;
        _allow = allow;
        _options = options;
        _cloud = cloud;
        _log = log ?? NullLogger<ScanEngine>.Instance;
        // la cartella dati non si scansiona mai (auto-poisoning: lo scanner inquinerebbe il proprio indice)
        _baseExcluded = options.ExcludedPaths.Select(NormalizeDir).Append(NormalizeDir(options.DataDirectory)).ToArray();
        _excluded = _baseExcluded;
    }

    /// <summary>Restituisce il firmatario Authenticode valido di un file, o null se assente/non valido.</summary>
    public Func<string, string?> ValidSigner { get; init; } = Authenticode.ValidSigner;

    /// <summary>Notifica in tempo reale di ogni minaccia trovata (GUI: badge del tray, lista).</summary>
    public event Action<Detection, RemovalResult?>? ThreatFound;

    /// <summary>Esegue una scansione completa e ritorna il report riepilogativo.</summary>
    public async Task<ScanReport> ScanAsync(ScanKind kind, IEnumerable<ScanRoot> roots,
        IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        var state = new ScanProgress();
        var detections = new List<Detection>();
        var detLock = new object();      // merge dei risultati dai worker
        var cloudBuffer = new List<FileContext>();
        var cloudTasks = new List<Task<IReadOnlyList<Detection>>>();
        // Only the single producer touches seen, so it needs no lock.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // radici sovrapposte possono
                                                                            // restituire lo stesso file più volte

        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(1024) { SingleWriter = true });
        var cancelled = false;
        _log.LogInformation("Inizio scansione {Kind}", kind);

        // The writer is completed in finally so the workers' ReadAllAsync ends even if enumeration
        // throws or is cancelled.
        var producer = Task.Run(async () =>
        {
            try
            {
                foreach (var path in Enumerate(roots, ct))
                    if (seen.Add(path))
                        await channel.Writer.WriteAsync(path, ct);
            }
            finally { channel.Writer.TryComplete(); }
        }, ct);

        // throttling del reporting di avanzamento (≤ ~4/s): ogni report copia lo stato e tocca il tray
        var lastReport = Environment.TickCount64;

        // Needs Parallelism ≥ 1: with no reader the producer blocks once 1024 paths are queued.
        var workers = Enumerable.Range(0, _options.Parallelism).Select(_ => Task.Run(async () =>
        {
            await foreach (var path in channel.Reader.ReadAllAsync(ct))
            {
                var local = await InspectLocalAsync(path, ct);

                // One lock covers the counters, the detections, the cloud buffer and the report
                // timer.
                lock (detLock)
                {
                    if (local.File is null) state.FilesSkipped++;
                    else { state.FilesScanned++; state.BytesScanned += local.File.Length; }
                    state.CurrentPath = path;

                    if (local.Detection is not null)
                    {
                        detections.Add(local.Detection);
                        state.Detections = detections.Count;
                    }

                    if (_cloud is not null && local.ToCloud.Count > 0)
                    {
                        cloudBuffer.AddRange(local.ToCloud);
                        if (cloudBuffer.Count >= CloudBatchSize)
                        {
                            // The batch is copied and the buffer cleared inside the lock. The
                            // cloud call is not awaited here; its results are collected after the
                            // workers finish.
                            var batch = cloudBuffer.ToArray();
                            cloudBuffer.Clear();
                            cloudTasks.Add(_cloud.InspectBatchAsync(batch, ct));
                        }
                    }

                    // At most one report every 250 ms, about 4 per second.
                    if (progress is not null && Environment.TickCount64 - lastReport > 250)
                    {
                        lastReport = Environment.TickCount64;
                        progress.Report(Snapshot(state));
                    }
                }
            }
        }, ct)).ToArray();

        try
        {
            // Producer exceptions surface here as well. Only cancellation of ct is caught; any
            // other error propagates.
            await Task.WhenAll(workers.Append(producer));
            // Flushes the last batch, which is below CloudBatchSize.
            if (_cloud is not null && cloudBuffer.Count > 0)
                cloudTasks.Add(_cloud.InspectBatchAsync(cloudBuffer.ToArray(), ct));
            foreach (var found in await Task.WhenAll(cloudTasks))
                detections.AddRange(found);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // After cancellation the detections gathered so far are still handled and reported.
            // Cloud results not yet collected are lost.
            cancelled = true;
        }

        // più motori possono marcare lo stesso file: si tiene per ognuno la detection più grave
        detections = detections.GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(d => d.Severity).First()).ToList();

        // Handled after the scan with CancellationToken.None, so a cancelled scan still
        // quarantines what it found.
        foreach (var d in detections)
            await HandleDetectionAsync(d, CancellationToken.None);

        state.Detections = detections.Count;
        progress?.Report(Snapshot(state));

        var report = new ScanReport(Guid.NewGuid(), kind, started, DateTimeOffset.UtcNow,
            state.FilesScanned, state.FilesSkipped, detections, cancelled);
        _log.LogInformation("Scansione {Kind} terminata: {Files} file, {Threats} minacce, {Seconds:F0}s",
            kind, report.FilesScanned, detections.Count, (report.FinishedAt - started).TotalSeconds);
        return report;
    }

    /// <summary>
    /// Scansiona un singolo file con lo stesso pipeline (on-access e scansione file selezionate).
    /// Ritorna il rilevamento, se presente.
    /// </summary>
    public async Task<Detection?> ScanFileAsync(string path, CancellationToken ct)
    {
        // On-access callers reach here for any path, so exclusions are rechecked.
        if (IsExcluded(path)) return null;     // l'on-access si aggancia ovunque, anche alla cartella esclusa
        var local = await InspectLocalAsync(path, ct);
        var det = local.Detection;
        // The cloud is asked only when the local verdict is not already Malicious, with priority
        // because a caller is waiting on this file.
        if (det?.Severity != Severity.Malicious && _cloud is not null && local.ToCloud.Count > 0)
        {
            // on-access / scansione file: il Cloud può bloccare questo file
            var verdict = (await _cloud.InspectBatchAsync(local.ToCloud, ct, priority: true))
                .MaxBy(d => d.Severity);
            // The cloud verdict replaces the local one only if it is strictly more severe.
            if (verdict is not null && (det is null || verdict.Severity > det.Severity))
                det = verdict;
        }
        if (det is not null) await HandleDetectionAsync(det, ct);
        return det;
    }

    /// <summary>Fase in-process: apre il file, gira i motori locali, raccoglie i candidati per il Cloud.</summary>
    private async Task<LocalResult> InspectLocalAsync(string path, CancellationToken ct)
    {
        FileContext? ctx = null;
        try
        {
            ctx = new FileContext(path, _options.MaxFileSizeBytes);
            // Empty files count as scanned but are not inspected.
            if (ctx.Length == 0) return new LocalResult(null, ctx, []);
            // An allow-listed hash skips every engine, archives included.
            if (_allow.Contains(await ctx.GetSha256Async(ct))) return new LocalResult(null, ctx, []);

            var det = await RunEnginesAsync(ctx, ct);
            if (det?.Severity == Severity.Malicious) return new LocalResult(det, ctx, []);

            var toCloud = new List<FileContext>();
            if (CloudEngine.IsInteresting(ctx)) toCloud.Add(ctx);

            if (_archives.Enabled && ArchiveScanner.Detect(ctx.Header) != ArchiveFormat.None)
            {
                ctx.ReleaseContent();   // l'archivio sta su disco: niente contenuto in RAM durante lo scompattamento
                var arch = await _archives.ScanAsync(ctx, RunEnginesAsync, ct);
                if (arch.Detection is { } ad && (det is null || ad.Severity > det.Severity)) det = ad;
                // A Malicious hit inside the archive ends the work here; no cloud candidates are
                // returned.
                if (det?.Severity == Severity.Malicious) return new LocalResult(det, ctx, []);
                toCloud.AddRange(arch.CloudCandidates);
            }
            return new LocalResult(det, ctx, toCloud);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogDebug("Saltato {Path}: {Message}", path, e.Message);
            // File is null, so the caller counts this path as skipped, not scanned.
            return new LocalResult(null, null, []);
        }
        finally { ctx?.ReleaseContent(); }
    }

    /// <summary>
    /// Gira i motori sopra un contenuto (un file vero o un'entry scompattata in memoria): il primo
    /// <see cref="Severity.Malicious"/> vince, altrimenti il primo rilevamento visto.
    /// </summary>
    private async ValueTask<Detection?> RunEnginesAsync(FileContext ctx, CancellationToken ct)
    {
        // un'entry d'archivio presente nell'allow-list (per sha256) non si ispeziona
        if (ctx.IsArchiveEntry && _allow.Contains(await ctx.GetSha256Async(ct))) return null;
        Detection? weak = null;
        foreach (var engine in _engines)
        {
            var d = await engine.InspectAsync(ctx, ct);
            if (d is null) continue;
            // Malicious stops the loop; later engines are not run.
            if (d.Severity == Severity.Malicious) return d;
            weak ??= d;
        }
        return weak;
    }

    /// <summary>
    /// Post-processing del verdetto: un rilevamento Bazaar.* su un file con firma valida scende a
    /// segnalazione (probabile falso allarme). Internal per i test.
    /// </summary>
    internal Detection Reconsider(Detection d)
    {
        // Only whole files at Suspicious or above are reconsidered. Archive entries are returned
        // unchanged.
        if (d.Severity < Severity.Suspicious || d.ArchiveEntry is not null) return d;
        if (!d.ThreatName.StartsWith("Bazaar.", StringComparison.Ordinal)) return d;

        var signer = ValidSigner(d.Path);
        if (signer is null) return d;
        _log.LogWarning("{Threat} su {Path}, ma il file è firmato da {Signer}: solo segnalato", d.ThreatName, d.Path, signer);
        // Only the severity and the name change: "Bazaar.X" becomes "Bazaar.X (firmato da S:
        // probabile falso allarme)". An input that was already Suspicious is just renamed.
        return d with { Severity = Severity.Suspicious, ThreatName = d.ThreatName + " (firmato da " + signer + ": probabile falso allarme)" };
    }

    private async Task HandleDetectionAsync(Detection d, CancellationToken ct)
    {
        d = Reconsider(d);
        RemovalResult? removal = null;
        // Quarantine needs AutoQuarantine. Malicious is always moved; PotentiallyUnwanted only
        // with its own option; Suspicious is only reported.
        if (_options.AutoQuarantine &&
            (d.Severity == Severity.Malicious ||
             (d.Severity == Severity.PotentiallyUnwanted && _options.QuarantinePotentiallyUnwanted)))
        {
            removal = await _quarantine.QuarantineAsync(d, ct);
        }
        else
        {
            _log.LogWarning("Rilevato {Threat} ({Severity}) in {Path}: solo segnalazione",
                d.ThreatName, d.Severity, d.Path);
        }
        // Fires for every detection. removal is null when the detection was only reported.
        ThreatFound?.Invoke(d, removal);
    }

    /// <summary>
    /// Enumera i file delle radici (consumato dal producer sul canale bounded: il throttling è automatico).
    /// Reparse point, file offline e cartelle inaccessibili sono saltati.
    /// </summary>
    private IEnumerable<string> Enumerate(IEnumerable<ScanRoot> roots, CancellationToken ct)
    {
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            if (IsExcluded(root.Path)) continue;
            // A root that is a file is yielded directly as a full path, with no recursion.
            if (File.Exists(root.Path)) { yield return Path.GetFullPath(root.Path); continue; }
            if (!Directory.Exists(root.Path)) continue;

            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = root.MaxDepth != 0,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline,
                ReturnSpecialDirectories = false,
            };
            // Null MaxDepth means unlimited recursion, and 0 disables it. Otherwise the value is
            // the extra levels allowed.
            if (root.MaxDepth is { } depth) opts.MaxRecursionDepth = depth;   // 0=solo i file diretti, 1=+1 sottolivello

            IEnumerator<string> it;
            try { it = Directory.EnumerateFiles(root.Path, "*", opts).GetEnumerator(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            using (it)
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    string current;
                    try
                    {
                        // MoveNext sits in its own try because yield return cannot appear inside a
                        // try that has a catch.
                        if (!it.MoveNext()) break;
                        current = it.Current;
                    }
                    // cartella sparita o senza accesso a metà enumerazione: si salta la radice, non la scansione
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { break; }
                    if (!IsExcluded(current)) yield return current;
                }
            }
        }
    }

    /// <summary>Aggiunge cartelle escluse oltre a quelle di <see cref="TeltarenOptions"/> (hook per il
    /// prodotto). Ignora le voci non assolute.</summary>
    public void SetExtraExclusions(IEnumerable<string> paths)
    {
        // Blank or non-absolute entries are dropped.
        var extra = paths.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p.Trim()))
            .Select(p => NormalizeDir(p.Trim())).ToArray();
        // Replaces earlier extras instead of adding to them; the base list always stays.
        _excluded = [.._baseExcluded, .. extra];
    }

    private bool IsExcluded(string path)
    {
        var full = NormalizeDir(path);
        // Both sides end with a separator, so "C:\Data\" does not exclude "C:\DataOld\", while a
        // file inside "C:\Data\" still matches.
        return _excluded.Any(e => full.StartsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeDir(string p)
    {
        var full = Path.GetFullPath(p);
        return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
    }

    private static ScanProgress Snapshot(ScanProgress s) => new()
    {
        FilesScanned = s.FilesScanned,
        FilesSkipped = s.FilesSkipped,
        BytesScanned = s.BytesScanned,
        CurrentPath = s.CurrentPath,
        Detections = s.Detections,
    };
}
