using Microsoft.Extensions.Logging;

namespace Teltaren.Core.Web;

// PLACEHOLDER: filled under issue "Web protection".
public enum BlockReason { Phishing, Malware, Test }

public sealed class WebProtection(TeltarenOptions options, ILogger<WebProtection> log) : IAsyncDisposable
{
    public event Action<string, BlockReason, bool>? Blocked;
    public int Count => 0;
    public string Version => "";
    public int Update(byte[] signedList) => throw new NotImplementedException();
    public void Apply() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
