using System.Diagnostics;
using System.IO;

using Teltaren.Core;
using Teltaren.Core.Protection;
using Teltaren.Core.Updates;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Teltaren.Service;

/// <summary>
/// Controlla periodicamente se è uscita una nuova versione e prepara l'aggiornamento; l'installazione
/// vera e propria (che sostituisce i file e riavvia il servizio) avviene fuori da questo processo, così tutta
/// la configurazione di sistema in C:\ProgramData resta intatta come per un aggiornamento manuale.
/// </summary>
/// <remarks>
/// Il coordinatore di protezione viene ascoltato per non installare nel mezzo di una scansione: l'aggiornamento
/// viene rimandato e ritentato dopo quindici minuti, senza contare come fallimento.
/// </remarks>
public sealed class UpdateService(
    UpdateManager updates, TeltarenOptions options, ProtectionCoordinator coordinator,
    IHostApplicationLifetime lifetime, ILogger<UpdateService> log) : BackgroundService
{
    /// <summary>
    /// The maximum count is 1, so repeated CheckNow calls before the loop wakes merge into a single
    /// early check.
    /// </summary>
    private readonly SemaphoreSlim _checkNow = new(0, 1);
    private string _resultFile = "";

    /// <summary>Ultimo messaggio prodotto dal controllo aggiornamenti.</summary>
    public string LastMessage => updates.LastMessage;

    /// <summary>Versione attualmente installata.</summary>
    public string CurrentVersion => updates.CurrentVersion.ToString(3);

    /// <summary>Anticipa il prossimo controllo; non fa nulla se ne è già in corso uno.</summary>
    public void CheckNow()
    {
        try
        {
            // The count test and the SemaphoreFullException catch both cover two callers releasing
            // at once.
            if (_checkNow.CurrentCount == 0) _checkNow.Release();
        }
        catch (SemaphoreFullException) { }
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Set here rather than in the constructor because options.UpdatesDirectory is only read
        // once the service runs. The file stays "" until then.
        _resultFile = Path.Combine(options.UpdatesDirectory, "last-update.json");
        ReadPreviousResult();
        CleanupOldFiles();

        // Il primo controllo ritarda di qualche minuto rispetto all'avvio del servizio.
        var wait = TimeSpan.FromSeconds(Random.Shared.Next(120, 900));
        while (!stoppingToken.IsCancellationRequested)
        {
            // A timeout and an early wake both lead to a check; the false returned on timeout is
            // ignored. Cancellation throws and ends the loop.
            await _checkNow.WaitAsync(wait, stoppingToken);
            wait = options.Updates.CheckInterval;

            var (result, staged) = await updates.CheckAndStageAsync(stoppingToken);
            if (result != UpdateCheckResult.Staged || staged == null) continue;

            if (coordinator.GetStatus().RunningScan != null)
            {
                log.LogInformation("Aggiornamento {Version} rimandato: scansione in corso", staged.Manifest.Version);
                // Overrides the interval just set for one round only; the next pass sets
                // CheckInterval again.
                wait = TimeSpan.FromMinutes(15);
                continue;
            }
            if (!OperatingSystem.IsWindows())
            {
                log.LogWarning("Aggiornamento {Version} pronto in {Dir}: installazione automatica disponibile solo su Windows",
                    staged.Manifest.Version, staged.Directory);
                // The staged update is left in place and found again at every interval.
                continue;
            }
            if (Launch(staged))
            {
                // Il programma di installazione ferma proprio questo processo, sostituisce i file
                // e lo riavvia; qui basta uscire con pulizia.
                log.LogWarning(
                    "Installazione dell'aggiornamento {Version}: il servizio si ferma e riparte",
                    staged.Manifest.Version);
                lifetime.StopApplication();
                // Returning stops further checks while the installer is stopping this process.
                return;
            }
        }
    }

    /// <summary>
    /// Copia lo script di installazione nella cartella degli aggiornamenti e lo avvia come processo separato.
    /// Crea anche il file di manutenzione, così il watchdog non interviene mentre i file sono aperti.
    /// </summary>
    private bool Launch(StagedUpdate staged)
    {
        try
        {
            var script = Path.Combine(options.UpdatesDirectory, "update-apply.ps1");
            // The script is extracted from the embedded resource on every launch, overwriting any
            // earlier copy.
            using (var source = typeof(UpdateService).Assembly.GetManifestResourceStream("update-apply.ps1")
                ?? throw new InvalidOperationException("Script di aggiornamento mancante nel programma"))
            using (var target = File.Create(script))
                source.CopyTo(target);

            var maintenance = Watchdog.MaintenanceFile(options);
            // The maintenance file is written before the installer starts, so the watchdog is
            // already paused when files are replaced.
            File.WriteAllText(maintenance, "aggiornamento " + staged.Manifest.Version);

            var start = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                UseShellExecute = false, CreateNoWindow = true
            };
            // ArgumentList quotes each item on its own, so paths containing spaces reach the
            // script intact.
            foreach (var arg in new[]
            {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
                "-InstallDir", AppContext.BaseDirectory.TrimEnd('\\'),
                "-StagingDir", staged.Directory, "-Version", staged.Manifest.Version,
                "-ResultFile", _resultFile, "-MaintenanceFile", maintenance
            })
                start.ArgumentList.Add(arg);

            // The handle is released at once and the installer is not waited for.
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or
            System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            log.LogError(ex, "Impossibile avviare l'installazione dell'aggiornamento");
            return false;
        }
    }

    /// <summary>Legge l'esito di un'eventuale installazione precedente e lo archivia nel registro.</summary>
    private void ReadPreviousResult()
    {
        try
        {
            if (!File.Exists(_resultFile)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(_resultFile));
            // A missing property throws KeyNotFoundException and a value of the wrong kind throws
            // InvalidOperationException; both are caught below.
            var ok = doc.RootElement.GetProperty("ok").GetBoolean();
            var version = doc.RootElement.GetProperty("version").GetString() ?? "";
            var message = doc.RootElement.GetProperty("message").GetString();
            if (ok)
                log.LogWarning("Aggiornamento completato: {Message}", message);
            else
            {
                log.LogError("Aggiornamento {Version} fallito: {Message}", version, message);
                updates.MarkFailed(version);
            }
            // Renaming the file makes each result logged once. A file that fails to parse is not
            // renamed, so it is read again at the next start.
            File.Move(_resultFile, _resultFile + ".seen", overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or
            KeyNotFoundException or InvalidOperationException)
        {
            log.LogWarning("Esito dell'ultimo aggiornamento illeggibile: {Message}", ex.Message);
        }
    }

    /// <summary>Rimuove i residui dell'aggiornamento precedente: l'eseguibile lasciato da parte e i backup vecchi.</summary>
    private void CleanupOldFiles()
    {
        try
        {
            foreach (var old in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old"))
            {
                // A file that is still locked is skipped and tried again at the next start.
                try { File.Delete(old); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            var backups = Directory.Exists(options.UpdatesDirectory)
                ? Directory.EnumerateDirectories(options.UpdatesDirectory, "backup-*") : [];
            foreach (var dir in backups)
            {
                // Backups created within the last seven days are kept, judged by creation time.
                if (Directory.GetCreationTimeUtc(dir) >= DateTime.UtcNow.AddDays(-7)) continue;
                try { Directory.Delete(dir, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
