/*
 * Turns each IpcRequest into a call on the coordinator, quarantine, update service, policy store
 * or cloud client. It wraps the result in an IpcResponse. RunAsync chooses the operation and
 * throws for bad or refused input. ExecuteAsync turns the expected exception types into a negative
 * response carrying the message, so callers get an answer instead of a fault. Operations with no
 * result give null data.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Teltaren.Core;
using Teltaren.Core.Cloud;
using Teltaren.Core.Fleet;
using Teltaren.Core.Ipc;
using Teltaren.Core.Quarantine;

namespace Teltaren.Service;

/// <summary>
/// Le operazioni che il servizio offre: le chiama l'interfaccia attraverso il pipe e la console
/// della flotta coi comandi remoti, per la stessa strada.
/// </summary>
public sealed class ServiceCommands(
    TeltarenOptions options, ProtectionCoordinator coordinator, QuarantineManager quarantine,
    UpdateService updates, ManagedPolicyStore policies, CloudClient cloud)
{
    /// <summary>Il dispositivo si è appena iscritto alla flotta.</summary>
    public event Action? Enrolled;

    /// <summary>Lo stato del coordinatore completato con versione, aggiornamenti e cartella del programma.</summary>
    public ServiceStatus Status() => coordinator.GetStatus() with
    {
        Version = updates.CurrentVersion,
        UpdateMessage = updates.LastMessage,
        InstallDir = AppContext.BaseDirectory,
    };

    /// <summary>Esegue una richiesta: l'errore dell'operazione diventa una risposta negativa col suo motivo.</summary>
    public async Task<IpcResponse> ExecuteAsync(IpcRequest r, CancellationToken ct)
    {
        // Exception types outside this filter are not caught here and reach the caller.
        try
        {
            // RunAsync gives null for commands that only act, such as CancelScan or the Set
            // commands, and an object for those that return data.
            var data = await RunAsync(r, ct);
            // Serializing with data.GetType() rather than object keeps every property of the
            // actual result type in the JSON element.
            return new IpcResponse(true, null,
                data is null ? null : JsonSerializer.SerializeToElement(data, data.GetType(), IpcPipe.Json));
        }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidOperationException
            or KeyNotFoundException or NotSupportedException or IOException or UnauthorizedAccessException
            or JsonException or HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A cancellation caused by the caller's token is excluded by the filter and
            // propagates. Only other cancellations, such as an HTTP timeout, become a negative
            // response.
            return new IpcResponse(false, e.Message);
        }
    }

    /// <summary>
    /// Dispatches on r.Command. A required argument that is absent throws through Missing, and an
    /// unknown command throws ArgumentException; both end up as negative responses.
    /// </summary>
    private async Task<object?> RunAsync(IpcRequest r, CancellationToken ct)
    {
        // The is pattern groups the four setting commands before && applies. While the policy is
        // locked these are refused before their arguments are even checked, so a locked
        // SetRealTime without enabled reports the lock, not the missing argument.
        if (r.Command is IpcCommand.SetRealTime or IpcCommand.SetRemoveUnwanted or IpcCommand.SetSubmitSamples
            or IpcCommand.SetWebProtection && policies.IsLocked)
            throw new InvalidOperationException("Impostazioni bloccate dall'amministratore");

        // StartScan returning false means a scan is already running. Unlock sends an empty
        // password when none is given, so it reaches TryUnlock instead of being refused as
        // missing.
        return r.Command switch
        {
            IpcCommand.Status => Status(),
            IpcCommand.Detections => coordinator.RecentDetections(r.After ?? 0),
            IpcCommand.Scan => coordinator.StartScan(r.Kind ?? throw Missing("kind"), r.Path)
                ? null : throw new InvalidOperationException("Una scansione è già in corso"),
            IpcCommand.CancelScan => Done(coordinator.CancelScan),
            IpcCommand.SetRealTime => await Done(coordinator.SetRealTimeAsync(r.Enabled ?? throw Missing("enabled"))),
            IpcCommand.SetRemoveUnwanted => Done(() => coordinator.SetQuarantinePotentiallyUnwanted(r.Enabled ?? throw Missing("enabled"))),
            IpcCommand.SetSubmitSamples => Done(() => coordinator.SetSubmitSamples(r.Enabled ?? throw Missing("enabled"))),
            IpcCommand.SetWebProtection => Done(() => coordinator.SetWebProtection(r.Enabled ?? throw Missing("enabled"))),
            IpcCommand.Quarantine => await QuarantineAsync(r.After ?? throw Missing("after"), ct),
            IpcCommand.QuarantineList => quarantine.List(),
            IpcCommand.Restore => await quarantine.RestoreAsync(r.Id ?? throw Missing("id"), ct),
            IpcCommand.DeleteQuarantined => Done(() => quarantine.Delete(r.Id ?? throw Missing("id"))),
            IpcCommand.Notifications => coordinator.ListNotifications(),
            IpcCommand.BlockNotifications => coordinator.BlockNotifications(r.Ids ?? throw Missing("ids")),
            IpcCommand.NotificationFixes => coordinator.ListNotificationFixes(),
            IpcCommand.UndoNotificationFix => coordinator.UndoNotificationFix(r.Id ?? throw Missing("id")),
            IpcCommand.Programs => coordinator.ListPrograms(),
            IpcCommand.AdwareFixes => coordinator.ListAdwareFixes(),
            IpcCommand.UndoAdwareFix => coordinator.UndoAdwareFix(r.Id ?? throw Missing("id")),
            IpcCommand.UpdateSignatures => await Done(coordinator.UpdateSignaturesNowAsync()),
            IpcCommand.CheckUpdates => Done(updates.CheckNow),
            IpcCommand.Unlock => policies.TryUnlock(r.Password ?? ""),
            IpcCommand.Relock => Done(policies.Relock),
            IpcCommand.Enroll => await EnrollAsync(r.Token ?? throw Missing("token"), ct),
            _ => throw new ArgumentException($"Comando sconosciuto: {r.Command}"),
        };
    }

    /// <summary>Una quarantena non riuscita è un errore, con il motivo per cui non è riuscita.</summary>
    private async Task<RemovalResult> QuarantineAsync(long sequence, CancellationToken ct)
    {
        // A Failed outcome is thrown as IOException, so ExecuteAsync reports it with result.Error;
        // any other outcome is returned as data.
        var result = await coordinator.QuarantineReportedAsync(sequence, ct);
        return result.Outcome == RemovalOutcome.Failed
            ? throw new IOException(result.Error ?? "Quarantena non riuscita")
            : result;
    }

    private async Task<object?> EnrollAsync(string code, CancellationToken ct)
    {
        // Refused before any network call when the cloud client has no configuration.
        if (!cloud.IsConfigured)
            throw new InvalidOperationException("Il cloud non è configurato: iscrizione impossibile");
        // A null answer from the cloud is taken as a rejected or expired code.
        var answer = await cloud.EnrollAsync(new EnrollRequest(
            code, Environment.MachineName, RuntimeInformation.OSDescription, updates.CurrentVersion), ct)
            ?? throw new InvalidOperationException("Codice di iscrizione non valido o scaduto");
        // Credentials are stored before Enrolled is raised, so they are already on disk when the
        // handlers run.
        DeviceIdentity.Save(options, new DeviceCredentials(answer.DeviceId, answer.DeviceSecret, answer.Group));
        Enrolled?.Invoke();
        return null;
    }

    /// <summary>
    /// Adapts a void operation to the switch, which needs a value; null means no data in the
    /// response.
    /// </summary>
    private static object? Done(Action action)
    {
        action();
        return null;
    }

    /// <summary>
    /// Same as the Action overload for asynchronous operations; an exception from the task surfaces
    /// at the await.
    /// </summary>
    private static async Task<object?> Done(Task task)
    {
        await task;
        return null;
    }

    /// <summary>
    /// Built, not thrown, so callers can use it in a throw expression after ??.
    /// </summary>
    private static ArgumentException Missing(string what) => new($"Argomento mancante: {what}");
}
