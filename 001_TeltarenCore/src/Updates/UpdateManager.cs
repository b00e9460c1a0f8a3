using Microsoft.Extensions.Logging;
using Teltaren.Core.Cloud;

namespace Teltaren.Core.Updates;

// PLACEHOLDER: filled under issue "Updates".
public sealed record SignedManifest(string Version, string Sha256, long Size, string Signature);
public enum UpdateCheckResult { UpToDate, Staged, Failed }
public sealed record StagedUpdate(SignedManifest Manifest, string Directory);

public sealed class UpdateManager(CloudClient cloud, TeltarenOptions options, ILogger<UpdateManager> log)
{
    public string LastMessage => "";
    public Version CurrentVersion => new(1, 0, 0);
    public Task<(UpdateCheckResult, StagedUpdate?)> CheckAndStageAsync(CancellationToken ct) => throw new NotImplementedException();
    public void MarkFailed(string version) => throw new NotImplementedException();
}
