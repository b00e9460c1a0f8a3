namespace Teltaren.Core.Ipc;

/// <summary>Le operazioni che il servizio offre all'interfaccia; tra parentesi il campo di
/// <see cref="IpcRequest"/> che porta l'argomento.</summary>
public enum IpcCommand
{
    /// <summary>Lo stato del servizio (<see cref="ServiceStatus"/>).</summary>
    Status,
    /// <summary>I rilevamenti dopo l'ultima Sequence vista (After).</summary>
    Detections,
    /// <summary>Avvia una scansione (Kind; Path per Custom).</summary>
    Scan,
    /// <summary>
    /// The members are numbered implicitly, so adding one in the middle renumbers every member
    /// after it.
    /// </summary>
    CancelScan,
    /// <summary>Interruttori (Enabled); rifiutati mentre un criterio blocca le impostazioni.</summary>
    SetRealTime,
    SetRemoveUnwanted,
    SetSubmitSamples,
    SetWebProtection,
    /// <summary>Mette in quarantena un rilevamento segnalato (After: la sua Sequence).</summary>
    Quarantine,
    QuarantineList,
    /// <summary>Ripristina o elimina un elemento della quarantena (Id).</summary>
    Restore,
    /// <summary>
    /// Takes Id, as described on Restore.
    /// </summary>
    DeleteQuarantined,
    Notifications,
    /// <summary>Blocca le notifiche dei siti (Ids).</summary>
    BlockNotifications,
    NotificationFixes,
    /// <summary>Annulla una correzione (Id).</summary>
    UndoNotificationFix,
    /// <summary>
    /// Programs and AdwareFixes are read-only queries, like QuarantineList and NotificationFixes.
    /// </summary>
    Programs,
    AdwareFixes,
    UndoAdwareFix,
    UpdateSignatures,
    CheckUpdates,
    /// <summary>Sblocca le impostazioni con la password dell'amministratore (Password).</summary>
    Unlock,
    Relock,
    /// <summary>Iscrive il dispositivo alla flotta con il codice a 6 cifre (Token).</summary>
    Enroll,
}
