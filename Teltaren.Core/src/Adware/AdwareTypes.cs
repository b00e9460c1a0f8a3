namespace Teltaren.Core.Adware;

/// <summary>
/// Impostazioni del browser piazzate da adware e virus (dirottatori di ricerca, estensioni forzate)
/// attraverso i criteri di gruppo, che non si tolgono dall'interfaccia del programma.
/// </summary>
public sealed record AdwareFinding(
    string Id,
    string Title,
    string Location,
    string Value,
    Severity Severity,
    string ThreatName);

/// <summary>Correzione già applicata, con il valore tolto, per poterla rimettere indietro se serve.</summary>
public sealed record AdwareFix(
    Guid Id,
    AdwareFinding Finding,
    string Root,
    string Key,
    string Name,
    string Value,
    string Kind,
    DateTimeOffset FixedAt);
