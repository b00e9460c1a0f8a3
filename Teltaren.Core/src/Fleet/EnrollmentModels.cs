namespace Teltaren.Core.Fleet;

/// <summary>POST /api/v1/enroll — apertura dal codice a 6 cifre.</summary>
/// <param name="Token">Il codice così com'è digitato ("123456").</param>
/// <param name="Hostname">Come si presenta in console.</param>
/// <param name="OsVersion">Sistema e versione letti dal dispositivo.</param>
/// <param name="AgentVersion">Versione dell'agent.</param>
public sealed record EnrollRequest(
    string Token,
    string Hostname,
    string? OsVersion,
    string? AgentVersion);

/// <param name="DeviceId">Identità stabile del dispositivo in questa organizzazione.</param>
/// <param name="DeviceSecret">Bearer dell'heartbeat: da qui in poi vive solo su questa macchina.</param>
/// <param name="Group">Il gruppo del dispositivo.</param>
public sealed record EnrollResponse(Guid DeviceId, string DeviceSecret, string Group);
