/*
 * Scans risky files shortly after they stop changing, and scans the executable of each process
 * that appears after activation. Start attaches a recursive watcher to each root, and its events
 * record each path's last-event time in _pending. Every 500 ms, FileLoopAsync takes out and scans
 * the entries that have been quiet for Settle. ProcessLoopAsync scans images not yet in
 * _knownImages. Both loops share ScanSafeAsync and the token created by Start. StopAsync tears
 * them down, after which Start can run again.
 */
using System.Collections.Concurrent;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace Teltaren.Core.Protection;

/// <summary>
/// Protezione in tempo reale. Osserva i volumi fissi (o le radici indicate a <see cref="Start"/>)
/// e analizza i file nuovi, modificati o rinominati con estensioni a rischio, dopo che sono
/// rimasti fermi per un breve intervallo. Analizza inoltre l'eseguibile di ogni processo
/// comparso dopo l'attivazione.
/// </summary>
public sealed class RealTimeProtection : IDisposable
{
    private static readonly HashSet<string> WatchedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".scr", ".com", ".pif", ".cpl", ".ocx", ".msi",
        ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".lnk", ".jar",
        ".docm", ".xlsm", ".pptm", ".doc", ".docx", ".xls", ".xlsx", ".pdf",
        ".jpg", ".jpeg", ".png", ".gif", ".zip", ".rar",
    };
    /// <summary>
    /// Each new event for a path resets its time. A file written at 0 s and again at 1.0 s is
    /// scanned on the first tick at or after 2.5 s.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan ProcessPoll = TimeSpan.FromSeconds(2);

    private readonly ScanEngine _engine;
    private readonly ILogger _log;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ConcurrentDictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the image paths already seen; the byte value is unused. Nothing here removes entries,
    /// so each image is scanned at most once for the object's lifetime, even across Stop and Start.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _knownImages = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public RealTimeProtection(ScanEngine engine, ILogger<RealTimeProtection>? log = null)
    {
        _engine = engine;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<RealTimeProtection>.Instance;
    }

    public bool IsRunning => _cts is not null;

    public void Start(IEnumerable<string>? roots = null)
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        // By default only fixed drives that report ready are watched.
        roots ??= DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName);

        foreach (var root in roots)
        {
            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                watcher.Created += (_, e) => Enqueue(e.FullPath);
                watcher.Changed += (_, e) => Enqueue(e.FullPath);
                // Renamed reports the new path, so renaming a file to a watched extension also
                // queues it.
                watcher.Renamed += (_, e) => Enqueue(e.FullPath);
                watcher.Error += (_, e) =>
                    _log.LogWarning(e.GetException(), "Watcher su {Root}: eventi persi", root);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Disposes a watcher that was built but failed before it was added, then moves on
                // to the next root.
                watcher?.Dispose();
                _log.LogWarning("Impossibile osservare {Root}: {Message}", root, ex.Message);
            }
        }

        // i processi già in esecuzione all'attivazione non vengono analizzati
        foreach (var image in ScanTargets.RunningProcessImages())
            _knownImages.TryAdd(image, 0);

        var ct = _cts.Token;
        // _loop completes only when both loops have ended, which happens on cancellation.
        _loop = Task.WhenAll(Task.Run(() => FileLoopAsync(ct), ct), Task.Run(() => ProcessLoopAsync(ct), ct));
        _log.LogInformation("Protezione in tempo reale attiva su {Count} volumi", _watchers.Count);
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        foreach (var w in _watchers) w.Dispose();
        _watchers.Clear();
        await _cts.CancelAsync();
        // The loops finish by throwing OperationCanceledException from WaitForNextTickAsync, so
        // that exception is expected here.
        try { if (_loop is not null) await _loop; }
        catch (OperationCanceledException) { }
        _cts.Dispose();
        // Clearing _cts makes IsRunning false, so Start can be called again.
        _cts = null;
        _log.LogWarning("Protezione in tempo reale disattivata");
    }

    internal static bool ShouldWatch(string path) =>
        WatchedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private void Enqueue(string path)
    {
        if (ShouldWatch(path)) _pending[path] = DateTime.UtcNow;
    }

    private async Task FileLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        while (await timer.WaitForNextTickAsync(ct))
        {
            var now = DateTime.UtcNow;
            // Enumerating a ConcurrentDictionary does not throw when watcher threads insert
            // entries at the same time.
            foreach (var (path, seen) in _pending)
            {
                if (now - seen < Settle) continue; // la scrittura potrebbe non essere finita
                // Removes the entry only if its timestamp is still the one read here. If a newer
                // event arrived in between, the removal fails and the file waits another settle
                // period.
                if (!_pending.TryRemove(new KeyValuePair<string, DateTime>(path, seen))) continue;
                // Scans run one at a time, so a slow scan delays the next tick.
                await ScanSafeAsync(path, ct);
            }
        }
    }

    private async Task ProcessLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(ProcessPoll);
        while (await timer.WaitForNextTickAsync(ct))
        {
            foreach (var image in ScanTargets.RunningProcessImages())
            {
                // TryAdd fails for images already known, including those that were running at
                // Start.
                if (!_knownImages.TryAdd(image, 0)) continue;
                await ScanSafeAsync(image, ct);
            }
        }
    }

    private async Task ScanSafeAsync(string path, CancellationToken ct)
    {
        try
        {
            // The file may have been removed or quarantined since it was queued.
            if (File.Exists(path))
                await _engine.ScanFileAsync(path, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // file bloccati o scomparsi: l'errore viene solo registrato
            _log.LogDebug(ex, "Analisi in tempo reale di {Path} non riuscita", path);
        }
    }

    /// <summary>
    /// Blocks the calling thread until both loops have stopped.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
