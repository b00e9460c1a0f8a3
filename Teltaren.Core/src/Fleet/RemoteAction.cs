namespace Teltaren.Core.Fleet;

/// <summary>Azioni che la console della flotta può chiedere al dispositivo.</summary>
public enum RemoteAction
{
    /// <summary>
    /// The members are numbered implicitly, so inserting one shifts the value of every member after
    /// it.
    /// </summary>
    QuickScan,
    FullScan,
    CancelScan,
    UpdateSignatures,
    /// <summary>Mette in quarantena un rilevamento segnalato (Arg: la sua Sequence).</summary>
    Quarantine,
    /// <summary>Ripristina un elemento della quarantena (Arg: il suo id).</summary>
    Restore,
    /// <summary>Elimina un elemento della quarantena (Arg: il suo id).</summary>
    DeleteQuarantined,
    /// <summary>Blocca le notifiche dei siti (Args: gli id dei siti).</summary>
    BlockNotifications,
    /// <summary>Annulla una correzione delle notifiche (Arg: il suo id).</summary>
    UndoNotificationFix,
    /// <summary>Annulla una correzione adware (Arg: il suo id).</summary>
    UndoAdwareFix,
}
