using System.Diagnostics;
using System.Text.Json;
using Teltaren.Core;
using Teltaren.Core.Adware;
using Teltaren.Core.Browser;
using Teltaren.Core.Cloud;
using Teltaren.Core.Fleet;
using Teltaren.Core.Ipc;
using Teltaren.Core.Programs;
using Teltaren.Core.Protection;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Scanning;
using Teltaren.Core.Signatures;
using Teltaren.Core.Web;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Teltaren.Service;

/// <summary>
/// Keeps the engine always running inside the service: the background signature
/// updater, real-time protection, and a single on-demand scan at a time.
/// </summary>
public sealed class ProtectionCoordinator(
    TeltarenOptions options,
    ScanEngine engine,
    RealTimeProtection realTime,
    SignatureStore signatures,
    QuarantineManager quarantine,
    CloudClient cloud,
    ManagedPolicyStore policies,
    WebProtection web,
    ILogger<ProtectionCoordinator> log) : BackgroundService
{
    /// <summary>
    /// Older events are dropped past this count. After that they can no longer be quarantined by
    /// sequence number.
    /// </summary>
    private const int MaxRecent = 200;
    private readonly object _lock = new();
    private readonly LinkedList<DetectionEvent> _recent = new();
    /// <summary>
    /// Starts at the Unix-epoch milliseconds of service start, so each run numbers its events from
    /// there instead of from zero.
    /// </summary>
    private long _sequence = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private CancellationTokenSource? _scanCts;
    private Task? _scanTask;
    private ScanKind? _runningKind;
    private ScanProgress? _progress;
    private ScanReport? _lastReport;
    private bool _cloudReachable; // no signature check has succeeded yet
    /// <summary>
    /// Set when ExecuteAsync starts. Scans and manual updates are tied to it, so shutdown cancels
    /// them.
    /// </summary>
    private CancellationToken _stopping;

    /// <summary>Engine names of the detections that do not come from a file scan.</summary>
    public const string WebEngineName = "Web";
    private const string AdwareEngineName = "Adware";
    private AdwareRemediator? _adware;
    private const string NotificationsEngineName = "Notifiche";
    public const string ProgramsEngineName = "Programmi";
    private ProgramMonitor? _programs;
    // The monitor is reached from both the poll and the UI (which refreshes as the user is watching).
    private readonly object _programsLock = new();

    public ServiceStatus GetStatus()
    {
        // Read under the lock, so the running kind, progress and last report come from one
        // consistent moment.
        lock (_lock)
            return new ServiceStatus(
                RealTimeEnabled: realTime.IsRunning,
                CloudConnected: cloud.IsConfigured && _cloudReachable,
                SignatureVersion: signatures.Current.Version,
                SignatureCount: signatures.Current.HashCount + signatures.Current.Patterns.Count,
                RunningScan: _runningKind,
                Progress: _progress,
                LastScanAt: _lastReport?.FinishedAt,
                LastScanDetections: _lastReport?.Detections.Count ?? 0,
                QuarantineCount: quarantine.List().Count,
                QuarantinePotentiallyUnwanted: options.QuarantinePotentiallyUnwanted,
                TamperAlert: Watchdog.ReadTamperAlert(options)?.What,
                SubmitUnknownSamples: options.Cloud.SubmitUnknownSamples,
                ManagedBy: policies.Current?.ManagedBy,
                SettingsLocked: policies.IsLocked,
                UnlockedUntil: policies.UnlockedUntil,
                WebProtection: options.WebProtection,
                WebBlockedSites: web.Count);
    }

    /// <summary>Detections recorded after the given sequence number, oldest first.</summary>
    public IReadOnlyList<DetectionEvent> RecentDetections(long afterSequence)
    {
        lock (_lock)
            return _recent.Where(e => e.Sequence > afterSequence).ToList();
    }

    /// <summary>Applies a policy pushed by the fleet management console.</summary>
    public async Task ApplyPolicyAsync(ManagedPolicy? p)
    {
        bool changed = policies.Save(p);

        if (p is null)
        {
            if (changed)
            {
                // Losing the policy drops only its exclusions. Switches it set earlier keep their
                // current values.
                engine.SetExtraExclusions([]);
                log.LogWarning("Il PC non è più gestito da un criterio del pannello: impostazioni locali libere");
            }
            return;
        }

        // The technician unlocked the settings on this PC: don't fight it. The policy is
        // enforced again on its own when the unlock runs out.
        if (policies.UnlockedUntil is not null)
            return;

        // Not managed and not changed: leave whatever the user set from the interface alone.
        if (!policies.IsLocked && !changed)
            return;

        if (changed)
            log.LogWarning("Criterio \"{Name}\" di {By} applicato (versione {Version})", p.Name, p.ManagedBy, p.Version);

        // Each switch changes only when it differs. The Set methods also save preferences, so the
        // policy value persists as the local choice.
        if (realTime.IsRunning != p.RealTime)
            await SetRealTimeAsync(p.RealTime);

        if (options.QuarantinePotentiallyUnwanted != p.RemoveUnwanted)
            SetQuarantinePotentiallyUnwanted(p.RemoveUnwanted);

        if (options.Cloud.SubmitUnknownSamples != p.SubmitSamples)
            SetSubmitSamples(p.SubmitSamples);

        if (options.WebProtection != p.WebProtection)
            SetWebProtection(p.WebProtection);

        // A missing or malformed time clears the schedule. For example, "02:30" schedules a daily
        // quick scan at 02:30 local time.
        options.ScheduledQuickScan =
            TimeOnly.TryParseExact(p.QuickScanAt ?? "", "HH:mm", out var at) ? at : null;

        // Replaces the previous extra exclusions instead of adding to them.
        engine.SetExtraExclusions(p.ExcludedPaths ?? []);
    }

    /// <summary>
    /// Enables or disables the opt-in of sending unknown executables to the cloud. The choice is
    /// kept next to the service's data (it is machine-wide, not per user) and survives upgrades.
    /// </summary>
    public void SetSubmitSamples(bool enabled)
    {
        // The option in memory changes first so it takes effect at once. The load-modify-save
        // keeps the other stored preferences.
        options.Cloud.SubmitUnknownSamples = enabled;

        var prefs = UserPreferences.Load(options);
        prefs.SubmitUnknownSamples = enabled;
        prefs.Save(options);

        log.LogWarning("Invio dei programmi sconosciuti al cloud {State}", enabled ? "attivato" : "disattivato");
    }

    /// <summary>
    /// Turns web protection on or off. It is applied at once — no restart needed — and kept next
    /// to the service's data like the other machine-wide switches.
    /// </summary>
    public void SetWebProtection(bool enabled)
    {
        options.WebProtection = enabled;

        var prefs = UserPreferences.Load(options);
        prefs.WebProtection = enabled;
        prefs.Save(options);

        web.Apply();

        log.LogWarning("Protezione web {State}", enabled ? "attivata" : "disattivata");
    }

    /// <summary>
    /// A site was stopped by web protection. Each family gets a different wording, so the
    /// history says which protection caught the visit.
    /// </summary>
    private void OnWebBlocked(string host, BlockReason reason, bool https)
    {
        var (threat, severity) = reason switch
        {
            BlockReason.Phishing => ("Phishing: sito bloccato", Severity.High),
            BlockReason.Malware => ("Sito che distribuisce malware bloccato", Severity.High),
            _ => ("Prova della protezione web riuscita", Severity.Low),
        };

        // A web block is recorded as already removed, so it is never offered for quarantine. The
        // host also fills the Sha256 field.
        OnThreat(new Detection(host, threat, severity, WebEngineName, host, DateTimeOffset.UtcNow),
            new RemovalResult(RemovalOutcome.Removed, null, null));
    }

    /// <summary>
    /// Fetches the list of blocked sites. A failure never silences the protection: the list
    /// already loaded stays in use.
    /// </summary>
    private async Task UpdateWebBlockListAsync(CancellationToken ct)
    {
        try
        {
            var list = await cloud.GetWebBlockListAsync(web.Version, ct);
            if (list is not null)
                log.LogInformation("Protezione web: lista aggiornata, {Count} siti pericolosi", web.Update(list));
        }
        catch (Exception ex) when (ex is (HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            log.LogWarning("Lista dei siti pericolosi non aggiornata: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Whether software classified as unwanted is quarantined automatically. The choice is kept
    /// next to the service's data, since the service runs as SYSTEM and has no user profile.
    /// </summary>
    public void SetQuarantinePotentiallyUnwanted(bool enabled)
    {
        options.QuarantinePotentiallyUnwanted = enabled;

        var prefs = UserPreferences.Load(options);
        prefs.QuarantinePotentiallyUnwanted = enabled;
        prefs.Save(options);

        log.LogWarning("Rimozione automatica del software indesiderato {State}", enabled ? "attivata" : "disattivata");
    }

    /// <summary>
    /// Moves a previously reported detection into quarantine. The detection must have been
    /// reported in this run: the service never quarantines on the client's behalf against an
    /// arbitrary path sent over the wire.
    /// </summary>
    public async Task<RemovalResult> QuarantineReportedAsync(long sequence, CancellationToken ct)
    {
        DetectionEvent? ev;
        lock (_lock)
            ev = _recent.FirstOrDefault(e => e.Sequence == sequence);

        if (ev is null)
            throw new KeyNotFoundException("Rilevamento non trovato (troppo vecchio o servizio riavviato): rifai la scansione");

        // Only events whose outcome is still null can be acted on.
        if (ev.Outcome is RemovalOutcome.Quarantined or RemovalOutcome.Removed)
            throw new InvalidOperationException("Questo file è già stato rimosso");

        // For notification, adware and program detections, the Sha256 field carries the site or
        // finding id set when they were recorded.
        if (ev.Detection.Engine == NotificationsEngineName)
        {
            // In Chrome or Edge this only stops them being sent again (the setting is in the
            // profile and only gets picked up at startup); in Firefox it also removes the site
            // and the notifications it has already sent.
            var block = BlockNotifications(new[] { ev.Detection.Sha256 ?? "" });
            // While a browser is open nothing is recorded, so the user can close it and try again.
            if (block.BrowsersToClose.Count > 0)
                throw new InvalidOperationException(
                    $"Chiudi {string.Join(" e ", block.BrowsersToClose)} e riprova");

            if (block.Blocked.Count == 0)
                throw new InvalidOperationException("Queste notifiche non sono più attive");

            var stopped = new RemovalResult(RemovalOutcome.Removed, null, null);
            // OnThreat appends a new event. The original event keeps its null outcome.
            OnThreat(ev.Detection, stopped);
            return stopped;
        }

        if (ev.Detection.Engine == ProgramsEngineName)
        {
            // There is no file to move here: what matters is the program, and it is taken apart
            // with its own uninstaller — the only thing that takes it off the list, or off the
            // computer, cleanly.
            throw new InvalidOperationException("È un programma installato: per toglierlo usa \"Disinstalla\" nella pagina Programmi");
        }

        if (ev.Detection.Engine == AdwareEngineName)
        {
            // There is no file to move here: the finding is a setting that the adware overwrote,
            // and it goes back to what it was before.
            var remediator = Adware() ?? throw new PlatformNotSupportedException();
            var fixes = remediator.Fix([ev.Detection.Sha256 ?? ""]);
            if (fixes.Count == 0)
                throw new InvalidOperationException("Questa impostazione non c'è più: forse è già stata tolta");

            var corrected = new RemovalResult(RemovalOutcome.Removed, null, null);
            OnThreat(ev.Detection, corrected);
            log.LogWarning("Adware corretto: {Location}", ev.Detection.Path);
            return corrected;
        }

        var result = await quarantine.QuarantineAsync(ev.Detection, ct);
        OnThreat(ev.Detection, result);
        return result;
    }

    private AdwareRemediator? Adware()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        var registry = new WindowsRegistryReader();
        // Created once and reused. The same registry reader serves both constructor arguments.
        return _adware ??= new AdwareRemediator(registry, registry, options);
    }

    /// <summary>
    /// Looks for settings that advertising software has overwritten. Every finding goes to the
    /// history: the severity is what decides whether putting it back is automatic.
    /// </summary>
    public int CheckAdware()
    {
        var remediator = Adware();
        if (remediator is null)
            return 0;

        try
        {
            var findings = remediator.Scan();

            // Findings left waiting for a decision are not reported again.
            HashSet<string> waiting;
            // Events with no outcome are findings still waiting for the user.
            lock (_lock)
                waiting = _recent
                    .Where(e => e.Detection.Engine == AdwareEngineName && e.Outcome is null)
                    .Select(e => e.Detection.Sha256 ?? "")
                    .ToHashSet();

            // Automatic correction needs both options, and then covers only Medium findings. A
            // High finding is recorded and left for the user to decide.
            var corrected = options.AutoQuarantine && options.QuarantinePotentiallyUnwanted
                ? remediator.Fix(findings.Where(f => f.Severity == Severity.Medium).Select(f => f.Id))
                    .Select(x => x.Finding.Id).ToHashSet()
                : [];

            foreach (var finding in findings)
            {
                bool restored = corrected.Contains(finding.Id);

                // Corrected ones are always recorded (the history has to say that it was fixed);
                // the rest only when they are new.
                if (!restored && waiting.Contains(finding.Id))
                    continue;

                log.LogWarning("Adware: {Title} ({Location} = {Value}){Fixed}",
                    finding.Title, finding.Location, finding.Value, restored ? " - corretto" : "");

                var detection = new Detection(
                    finding.Location,
                    finding.ThreatName + ": " + finding.Title,
                    finding.Severity,
                    AdwareEngineName,
                    finding.Id,
                    DateTimeOffset.UtcNow);

                OnThreat(detection, restored ? new RemovalResult(RemovalOutcome.Removed, null, null) : null);
            }

            // Notification spam is checked on every adware check. It catches its own failures.
            CheckNotificationSpam();

            // Counts every finding, including those skipped as already waiting.
            return findings.Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            log.LogWarning("Ricerca adware non riuscita: {Message}", ex.Message);
            return 0;
        }
    }

    private BrowserNotificationCleaner? Notifications()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // Built again on every call, so each call reads the profiles fresh. A browser counts as
        // running if any process has its name.
        return new BrowserNotificationCleaner(
            ScanTargets.UserProfiles(),
            options,
            name => Process.GetProcessesByName(name).Length > 0,
            new WindowsRegistryReader(),
            new WindowsRegistryReader());
    }

    public IReadOnlyList<NotificationSite> ListNotifications() => Notifications()?.Scan() ?? [];

    public BlockResult BlockNotifications(IEnumerable<string> ids)
    {
        var cleaner = Notifications() ?? throw new PlatformNotSupportedException();
        var result = cleaner.Block(ids);

        foreach (var fix in result.Blocked)
            log.LogWarning("Notifiche bloccate: {Host} in {Browser} ({User})",
                fix.Site.Host, fix.Site.Browser, fix.Site.User);

        return result;
    }

    public IReadOnlyList<NotificationFix> ListNotificationFixes() => Notifications()?.List() ?? [];

    public NotificationFix UndoNotificationFix(Guid id)
    {
        var cleaner = Notifications() ?? throw new PlatformNotSupportedException();
        return cleaner.Undo(id);
    }

    /// <summary>
    /// Looks for sites that the user allowed to send notifications and that push them without
    /// being asked — the kind of notification that exists to sell something.
    /// </summary>
    /// <remarks>
    /// A site the user allowed is not malware: it is blocked automatically only when unwanted
    /// software is removed automatically; otherwise the user decides whether those notifications
    /// are wanted.
    /// </remarks>
    private void CheckNotificationSpam()
    {
        var cleaner = Notifications();
        if (cleaner is null)
            return;

        try
        {
            var spam = cleaner.Scan().Where(s => s.Suspicious).ToList();

            if (spam.Count == 0)
                return;

            // Sites are blocked automatically only under the same two options that govern adware
            // correction.
            var fixedIds = options.AutoQuarantine && options.QuarantinePotentiallyUnwanted
                ? cleaner.Block(spam.Select(s => s.Id)).Blocked
                    .Select(b => b.Site.Id).ToHashSet()
                : [];

            HashSet<string> waiting;
            lock (_lock)
                waiting = _recent
                    .Where(e => e.Detection.Engine == NotificationsEngineName && e.Outcome is null)
                    .Select(e => e.Detection.Sha256 ?? "")
                    .ToHashSet();

            foreach (var site in spam)
            {
                bool restored = fixedIds.Contains(site.Id);
                if (!restored && waiting.Contains(site.Id))
                    continue;

                var detection = new Detection(
                    $"{site.Browser} ({site.User}): {site.Host}",
                    "Adware.NotificationSpam: notifiche da " + site.Host,
                    Severity.Medium,
                    NotificationsEngineName,
                    site.Id,
                    DateTimeOffset.UtcNow);

                OnThreat(detection, restored ? new RemovalResult(RemovalOutcome.Removed, null, null) : null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning("Controllo notifiche dei browser non riuscito: {Message}", ex.Message);
        }
    }

    private ProgramMonitor? Programs()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // Created once, so the state Poll keeps between calls survives.
        return _programs ??= new ProgramMonitor(new WindowsProgramSource(), options);
    }

    /// <summary>Everything that writes an uninstall entry: nothing can be installed without it.</summary>
    public IReadOnlyList<InstalledProgram> ListPrograms()
    {
        // The panel asks on its own while it is open; the poll is doing the same thing.
        lock (_programsLock)
            return Programs()?.Recent() ?? [];
    }

    /// <summary>
    /// Every newly installed program is logged; one installed together with others is also
    /// recorded as a low-severity detection.
    /// </summary>
    private void CheckPrograms()
    {
        IReadOnlyList<InstalledProgram> added;
        try
        {
            // Poll shares the monitor with ListPrograms, which the interface can call at the same
            // time.
            lock (_programsLock)
                added = Programs()?.Poll(DateTimeOffset.UtcNow) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            log.LogWarning("Controllo dei programmi installati non riuscito: {Message}", ex.Message);
            return;
        }

        foreach (var program in added)
        {
            log.LogInformation("Programma installato: {Name} {Version} ({Publisher}, {Scope})",
                program.Name, program.Version, program.Publisher, program.Scope);

            if (program.Bundled)
            {
                var detection = new Detection(
                    program.Name + (program.Publisher is { Length: > 0 } p ? $" ({p})" : ""),
                    "Bundle: " + program.Name + " installato insieme a "
                        + string.Join(", ", program.InstalledWith),
                    Severity.Low,
                    ProgramsEngineName,
                    program.Id,
                    DateTimeOffset.UtcNow);

                OnThreat(detection, null);
            }
        }
    }

    /// <summary>The "Aggiorna le firme" button: updates right away instead of on the next cycle.</summary>
    public async Task UpdateSignaturesNowAsync()
    {
        if (!cloud.IsConfigured)
            return;
        // Uses the service token, so shutdown also cancels a manual update.
        await UpdateSignaturesAsync(_stopping);
        if (options.WebProtection)
            await UpdateWebBlockListAsync(_stopping);
    }

    public IReadOnlyList<AdwareFix> ListAdwareFixes() => Adware()?.List() ?? [];

    public AdwareFix UndoAdwareFix(Guid id)
    {
        var remediator = Adware() ?? throw new PlatformNotSupportedException();
        var fix = remediator.Undo(id);

        // Restoring a finding puts the dangerous value back: the log says so.
        log.LogWarning("Correzione adware annullata: {Location}", fix.Finding.Location);
        return fix;
    }

    /// <returns><c>false</c> when another scan is already running.</returns>
    public bool StartScan(ScanKind kind, string? customPath = null)
    {
        lock (_lock)
        {
            // Only one scan runs at a time. A second request returns false and changes nothing.
            if (_scanTask is { IsCompleted: false })
                return false;

            // Custom without a path throws here, before any scan state has changed.
            IEnumerable<ScanRoot> roots = kind switch
            {
                ScanKind.Quick => ScanTargets.Quick(),
                ScanKind.Full => ScanTargets.Full(),
                ScanKind.Custom when customPath is not null => [new ScanRoot(customPath)],
                _ => throw new ArgumentException("Tipo di scansione non valido"),
            };

            _scanCts?.Dispose();   // la scansione precedente è finita
            _scanCts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            _runningKind = kind;
            // An empty progress lets the status show the scan as running before the first report
            // arrives.
            _progress = new ScanProgress();

            var progress = new Progress<ScanProgress>(p =>
            {
                lock (_lock)
                    _progress = p;
            });

            var ct = _scanCts.Token;
            // CancellationToken.None makes the task always start, so the finally block always
            // clears the running state. Cancellation reaches the engine through ct.
            _scanTask = Task.Run(async () =>
            {
                try
                {
                    var report = await engine.ScanAsync(kind, roots, progress, ct);
                    SaveReport(report);
                    lock (_lock)
                        _lastReport = report;
                    // Adware is checked only after quick and full scans, not after custom ones.
                    if (kind is ScanKind.Quick or ScanKind.Full)
                        CheckAdware();
                }
                catch (Exception ex)
                {
                    // Cancellation ends up here too. _lastReport then keeps the previous scan.
                    log.LogError(ex, "Scansione {Kind} fallita", kind);
                }
                finally
                {
                    lock (_lock)
                    {
                        _runningKind = null;
                        _progress = null;
                    }
                }
            }, CancellationToken.None);

            return true;
        }
    }

    public void CancelScan()
    {
        lock (_lock)
            _scanCts?.Cancel();
    }

    public async Task SetRealTimeAsync(bool enabled)
    {
        if (enabled)
            realTime.Start(options.RealTimePaths is { Count: > 0 } paths ? paths : null);
        else
            await realTime.StopAsync();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        Directory.CreateDirectory(options.ReportsDirectory);

        engine.ThreatFound += OnThreat;

        // ThreatFound is subscribed first, so real-time detections from the first moment are
        // recorded.
        if (options.RealTimeProtection)
            realTime.Start(options.RealTimePaths is { Count: > 0 } paths ? paths : null);

        // Subscribed before Apply, so the first block is already recorded.
        web.Blocked += OnWebBlocked;
        web.Apply();

        // A command pushed for this PC while the service was not running still applies.
        await ApplyPolicyAsync(policies.Current);

        // MinValue makes the first pass update right away.
        var nextUpdate = DateTimeOffset.MinValue;
        var nextWebUpdate = DateTimeOffset.MinValue;
        DateOnly? lastScheduledDay = null;

        // A do-while, so the first pass runs before the first one-minute tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            if (cloud.IsConfigured && DateTimeOffset.UtcNow >= nextUpdate)
            {
                await UpdateSignaturesAsync(stoppingToken);
                // The interval counts from the end of the update.
                nextUpdate = DateTimeOffset.UtcNow + options.Cloud.SignatureUpdateInterval;
            }

            if (cloud.IsConfigured && options.WebProtection && DateTimeOffset.UtcNow >= nextWebUpdate)
            {
                await UpdateWebBlockListAsync(stoppingToken);
                nextWebUpdate = DateTimeOffset.UtcNow + TimeSpan.FromHours(1);
            }

            CheckPrograms();

            if (options.ScheduledQuickScan is { } scheduled)
            {
                // Local time, because the schedule is given on the local clock.
                var now = DateTime.Now;
                var today = DateOnly.FromDateTime(now);

                // Fires once at every day's start time, or at the next check if the computer was off then.
                if (lastScheduledDay != today && TimeOnly.FromDateTime(now) >= scheduled)
                {
                    // The day is marked before starting. If a scan is already running, today's
                    // scheduled one is skipped instead of retried every minute.
                    lastScheduledDay = today;
                    if (StartScan(ScanKind.Quick))
                        log.LogInformation("Scansione rapida pianificata avviata");
                }
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The scan and real-time protection stop first. base.StopAsync then cancels stoppingToken
        // and waits for the loop to end.
        CancelScan();
        await realTime.StopAsync();
        await web.DisposeAsync();
        await base.StopAsync(cancellationToken);
    }

    private async Task UpdateSignaturesAsync(CancellationToken ct)
    {
        var update = await cloud.GetSignatureUpdateAsync(signatures.Current.Version, ct);
        // A null update counts as the cloud being unreachable. Only a newer version is applied.
        _cloudReachable = update is not null;
        if (update is not null && update.Version > signatures.Current.Version)
            signatures.Apply(update);
    }

    private void OnThreat(Detection d, RemovalResult? removal)
    {
        lock (_lock)
        {
            // The sequence is incremented under the lock, so numbers are unique and increase in
            // recording order.
            _recent.AddLast(new DetectionEvent(++_sequence, d, removal?.Outcome));
            while (_recent.Count > MaxRecent)
                _recent.RemoveFirst();
        }
    }

    private void SaveReport(ScanReport report)
    {
        try
        {
            // The name comes from the start time and kind, for example
            // "yyyyMMdd-HHmmss-Quick.json".
            var name = $"{report.StartedAt:yyyyMMdd-HHmmss}-{report.Kind}.json";
            File.WriteAllText(Path.Combine(options.ReportsDirectory, name),
                JsonSerializer.Serialize(report, SignatureDatabase.Json));
        }
        catch (IOException ex)
        {
            log.LogWarning("Report non salvato: {Message}", ex.Message);
        }
    }
}
