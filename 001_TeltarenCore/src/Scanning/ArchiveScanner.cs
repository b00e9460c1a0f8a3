namespace Teltaren.Core.Scanning;

// PLACEHOLDER: filled under issue "Archives".
public enum ArchiveFormat { None, Zip }

public sealed record ArchiveScanResult(Detection? Detection, IReadOnlyList<FileContext> CloudCandidates);

public sealed class ArchiveScanner(TeltarenOptions options)
{
    public bool Enabled => options.ScanArchives;
    public static ArchiveFormat Detect(ReadOnlyMemory<byte> header) => ArchiveFormat.None;
    public Task<ArchiveScanResult> ScanAsync(FileContext container,
        Func<FileContext, CancellationToken, ValueTask<Detection?>> engines, CancellationToken ct) =>
        throw new NotImplementedException();
}
