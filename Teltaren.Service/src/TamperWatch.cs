using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Teltaren.Core;
using Teltaren.Core.Protection;

namespace Teltaren.Service;

/// <summary>
/// Sorveglia i file del programma: un eseguibile o una libreria aggiunti, tolti o cambiati fuori
/// da un aggiornamento alzano l'allarme di manomissione mostrato nello stato.
/// </summary>
public sealed class TamperWatch(TeltarenOptions options, ILogger<TamperWatch> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var installDir = AppContext.BaseDirectory;
        // The baseline is taken at start, so changes made before the service started are never
        // reported.
        var baseline = Watchdog.Fingerprint(installDir);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // During maintenance the baseline is kept. Changes made then are reported at the first
            // tick after it ends, unless the service restarts first.
            if (Watchdog.InMaintenance(options, DateTime.UtcNow)) continue;
            var now = Watchdog.Fingerprint(installDir);
            var changes = Watchdog.Changes(baseline, now);
            if (changes.Count == 0) continue;
            log.LogError("Manomissione dei file del programma: {Files}", string.Join(", ", changes));
            Watchdog.RaiseTamperAlert(options, "File del programma modificati: " + string.Join(", ", changes));
            // Accepts the new state, so each change is reported once.
            baseline = now;
        }
    }
}
