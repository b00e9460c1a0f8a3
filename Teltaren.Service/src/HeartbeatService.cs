/*
 * Runs a background loop that sends a heartbeat, then waits for the interval the answer gives, or
 * less if an enrolment wakes it. Each beat reports status, detections from
 * coordinator.RecentDetections(_acked), quarantine, notifications, programs and the results of
 * commands run during the previous beat. The answer moves the acknowledgement, may apply a policy
 * and carries commands, which run now and are reported next time. A null answer means the device
 * was removed, so the identity is forgotten and the policy cleared. Listed exceptions are logged,
 * and the loop retries after the default wait.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Teltaren.Core;
using Teltaren.Core.Cloud;
using Teltaren.Core.Fleet;
using Teltaren.Core.Ipc;
using Teltaren.Core.Quarantine;

namespace Teltaren.Service;

/// <summary>
/// Il legame con la console della flotta: a ogni battito manda lo stato del dispositivo, applica
/// il criterio ricevuto ed esegue i comandi remoti, il cui esito parte col battito successivo.
/// </summary>
public sealed class HeartbeatService(
    TeltarenOptions options, CloudClient cloud, ServiceCommands commands, ProtectionCoordinator coordinator,
    QuarantineManager quarantine, ILogger<HeartbeatService> log) : BackgroundService
{
    private static readonly TimeSpan NotEnrolled = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Starts at 0 with a maximum of 1, so several wakes before a wait add up to one early beat.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Results wait here until a heartbeat that carries them returns.
    /// </summary>
    private readonly List<CommandResult> _results = [];
    private long _acked;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        commands.Enrolled += Wake;
        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = DefaultInterval;
            try
            {
                // If this throws, wait stays at DefaultInterval.
                wait = await BeatAsync(stoppingToken);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or IOException or UnauthorizedAccessException
                || e is OperationCanceledException && !stoppingToken.IsCancellationRequested)
            {
                log.LogWarning("Heartbeat non riuscito, si riprova al prossimo: {Message}", e.Message);
            }
            // Returns early when Wake releases the semaphore; once stoppingToken is cancelled it
            // throws and the loop ends.
            await _wake.WaitAsync(wait, stoppingToken);
        }
    }

    /// <summary>Anticipa il prossimo battito (dopo un'iscrizione).</summary>
    private void Wake()
    {
        try
        {
            // The check keeps the count within its maximum; a Release racing between the check and
            // the call throws SemaphoreFullException, which is ignored.
            if (_wake.CurrentCount == 0) _wake.Release();
        }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Un battito; restituisce l'attesa prima del prossimo.</summary>
    internal async Task<TimeSpan> BeatAsync(CancellationToken ct)
    {
        // Checked on every beat, so an enrolment is picked up without a restart.
        if (!cloud.IsConfigured || DeviceIdentity.Load(options) is null)
            return NotEnrolled;

        var beat = new Heartbeat(Environment.MachineName, RuntimeInformation.OSDescription, commands.Status(),
            coordinator.RecentDetections(_acked), quarantine.List(), coordinator.ListNotifications(), [.. _results],
            coordinator.ListPrograms(), coordinator.ListNotificationFixes());
        var answer = await cloud.HeartbeatAsync(beat, ct);
        // Cleared only after the call returns; if it throws, the results are sent again on the
        // next beat.
        _results.Clear();
        if (answer is null)
        {
            log.LogWarning("Il dispositivo è stato tolto dalla flotta: credenziali e criterio rimossi");
            DeviceIdentity.Forget(options);
            await coordinator.ApplyPolicyAsync(null);
            return NotEnrolled;
        }

        _acked = answer.AckDetectionsUpTo;
        if (answer.HasPolicyInfo)
            await coordinator.ApplyPolicyAsync(answer.Policy);
        // Commands run one at a time, in the order received.
        foreach (var command in answer.Commands ?? [])
            _results.Add(await RunAsync(command, ct));
        // A non-positive value falls back to the default: 0 gives 60 s, 30 gives 30 s.
        return answer.NextHeartbeatSeconds > 0 ? TimeSpan.FromSeconds(answer.NextHeartbeatSeconds) : DefaultInterval;
    }

    /// <summary>Un comando remoto passa per la stessa strada del comando IPC corrispondente.</summary>
    private async Task<CommandResult> RunAsync(RemoteCommand c, CancellationToken ct)
    {
        IpcRequest request;
        try
        {
            request = c.Action switch
            {
                RemoteAction.QuickScan => new(IpcCommand.Scan, ScanKind.Quick),
                RemoteAction.FullScan => new(IpcCommand.Scan, ScanKind.Full),
                RemoteAction.CancelScan => new(IpcCommand.CancelScan),
                RemoteAction.UpdateSignatures => new(IpcCommand.UpdateSignatures),
                RemoteAction.Quarantine => new(IpcCommand.Quarantine, After: long.Parse(c.Arg!)),
                RemoteAction.Restore => new(IpcCommand.Restore, Id: Guid.Parse(c.Arg!)),
                RemoteAction.DeleteQuarantined => new(IpcCommand.DeleteQuarantined, Id: Guid.Parse(c.Arg!)),
                RemoteAction.BlockNotifications => new(IpcCommand.BlockNotifications, Ids: c.Args),
                RemoteAction.UndoNotificationFix => new(IpcCommand.UndoNotificationFix, Id: Guid.Parse(c.Arg!)),
                RemoteAction.UndoAdwareFix => new(IpcCommand.UndoAdwareFix, Id: Guid.Parse(c.Arg!)),
                _ => throw new ArgumentException($"Azione sconosciuta: {c.Action}"),
            };
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
        {
            // A null Arg, an unparsable number or GUID, or an unknown action ends here, before
            // anything runs.
            return new CommandResult(c.Id, false, "Argomento non valido: " + e.Message);
        }
        var response = await commands.ExecuteAsync(request, ct);
        log.LogInformation("Comando remoto {Action}: {Result}", c.Action, response.Error ?? "eseguito");
        // A null Error is reported as "Eseguito".
        return new CommandResult(c.Id, response.Ok, response.Error ?? "Eseguito");
    }
}
