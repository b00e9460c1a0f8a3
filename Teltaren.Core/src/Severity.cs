namespace Teltaren.Core;

/// <summary>Gravità, dalla più bassa alla più alta: i confronti "la più grave vince" contano sull'ordine.</summary>
public enum Severity
{
    /// <summary>
    /// Comparisons rely on declaration order, so new values go in at their rank.
    /// </summary>
    Low,
    Medium,
    High,
    Suspicious,
    PotentiallyUnwanted,
    Malicious,
}
