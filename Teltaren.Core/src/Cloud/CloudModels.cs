/*
 * Request and response records exchanged as JSON with the gateway's hash lookup and sample
 * submission endpoints.
 */
namespace Teltaren.Core.Cloud;

public sealed record LookupRequest(IReadOnlyList<string> Hashes, IReadOnlyList<string>? Signed = null, bool Priority = false);

public sealed record LookupResult(string Sha256, CloudVerdict Verdict, string? ThreatName, string? Source, double? AiScore = null);

public sealed record LookupResponse(IReadOnlyList<LookupResult> Results);

public sealed record SubmitResponse(string Sha256, string Status);
