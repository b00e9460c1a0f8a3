namespace Teltaren.Core.Browser;

/// <summary>Un sito che può chiedere il permesso di mandare notifiche, e lo stato attuale del permesso.</summary>
/// <param name="Id">Identificativo del sito.</param>
/// <param name="Origin">Origine in forma canonica (es. https://sito.example).</param>
/// <param name="Host">Host (per i confronti e da mostrare).</param>
/// <param name="Suspicious">Se è sospetto (il motivo resta in Reason).</param>
/// <param name="Reason">Perché è giudicato sospetto.</param>
/// <param name="File">Il file vero che contiene l'impostazione.</param>
/// <param name="Kind">Tipo di impostazione.</param>
public sealed record NotificationSite(
    string Id, string Browser, string User, string Profile,
    string Origin, string Host,
    bool Suspicious, string Reason,
    string File, string Kind,
    bool Unused = false,
    double? Engagement = null, int? Shown = null, int? Clicked = null);

/// <summary>Quello che serve per annullare la correzione.</summary>
public sealed record NotificationFix(
    Guid Id, NotificationSite Site,
    string OriginalJson,              // Il JSON originale intero del profilo.
    long? OriginalPermission,         // Il valore originale di notifications (null se non c'era).
    DateTimeOffset FixedAt,
    string? PolicyKey = null,         // In base a cosa è stato cambiato (quale voce del criterio).
    string? PolicyName = null,        // Nome del criterio.
    bool FileChanged = true);         // Se il file è stato cambiato davvero.

/// <summary>Esito del blocco.</summary>
public sealed record BlockResult(
    IReadOnlyList<NotificationFix> Blocked,
    IReadOnlyList<string> BrowsersToClose,
    IReadOnlyList<string>? RestartNeeded = null);
