namespace Teltaren.Core.Fleet;

/// <summary>Un comando della flotta, con argomento singolo o lista di argomenti.</summary>
public sealed record RemoteCommand(
    Guid Id,
    RemoteAction Action,
    string? Arg = null,
    string[]? Args = null);
