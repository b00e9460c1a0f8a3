namespace Teltaren.Core.Fleet;

/// <summary>Esito di un tentativo di sblocco delle impostazioni.</summary>
public enum UnlockResult
{
    /// <summary>
    /// NotManaged is also returned when a policy exists but does not lock local settings.
    /// </summary>
    NotManaged,
    Unlocked,
    WrongPassword,
    TooManyAttempts,
}
