using Teltaren.Core.Quarantine;

namespace Teltaren.Core.Ipc;

/// <summary>Esito di un rilevamento, nella forma che il tray e gli alert usano.</summary>
/// <param name="Sequence">Progressivo del registro: serve a non sollevare due volte lo stesso evento.</param>
public sealed record DetectionEvent(long Sequence, Detection Detection, RemovalOutcome? Outcome);
