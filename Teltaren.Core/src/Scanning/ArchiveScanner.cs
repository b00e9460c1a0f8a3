using System.Formats.Tar;
using System.IO.Compression;
using Teltaren.Core.Engines;

namespace Teltaren.Core.Scanning;

/// <summary>Formati d'archivio che si aprono: quelli che il framework sa leggere.</summary>
public enum ArchiveFormat { None, Zip, GZip, Tar }

/// <summary>Esito di un archivio: il rilevamento più grave fra le entry e le entry da chiedere al Cloud.</summary>
public sealed record ArchiveScanResult(Detection? Detection, IReadOnlyList<FileContext> CloudCandidates);

/// <summary>
/// Guarda dentro gli archivi, annidati compresi: ogni entry è scompattata in memoria e passata ai motori.
/// I limiti di <see cref="TeltarenOptions"/> (annidamento, dimensione e numero delle entry) fermano gli
/// archivi bomba: quello che li supera si salta.
/// </summary>
public sealed class ArchiveScanner(TeltarenOptions options)
{
    public bool Enabled => options.ScanArchives;

    /// <summary>Riconosce il formato dai primi byte.</summary>
    public static ArchiveFormat Detect(ReadOnlyMemory<byte> header) => header.Span switch
    {
        [0x50, 0x4B, 3, 4, ..] => ArchiveFormat.Zip,
        [0x1F, 0x8B, ..] => ArchiveFormat.GZip,
        var h when h.Length >= 262 && h[257..262].SequenceEqual("ustar"u8) => ArchiveFormat.Tar,
        _ => ArchiveFormat.None,
    };

    /// <summary>
    /// Legge l'archivio dal disco e gira i motori su ogni entry. Il rilevamento più grave vince: tiene il
    /// percorso del contenitore e nomina l'entry ("esterno/interno" per le annidate).
    /// </summary>
    public async Task<ArchiveScanResult> ScanAsync(FileContext container,
        Func<FileContext, CancellationToken, ValueTask<Detection?>> engines, CancellationToken ct)
    {
        Detection? worst = null;
        var cloud = new List<FileContext>();
        // Counts entries across every nesting level, so MaxArchiveEntries caps the whole
        // container, not each archive.
        var entries = 0;

        async Task EntryAsync(string name, Stream data, int depth)
        {
            // The counter also grows for entries that are later skipped. Once a Malicious hit
            // exists, the remaining entries are ignored.
            if (++entries > options.MaxArchiveEntries || worst?.Severity == Severity.Malicious) return;
            // Oversized entries are skipped whole, never inspected truncated.
            if (await ReadBoundedAsync(data, ct) is not { } bytes) return;
            var entry = FileContext.ForArchiveEntry(container.Path, name, bytes);
            if (await engines(entry, ct) is { } d && (worst is null || d.Severity > worst.Severity)) worst = d;
            if (CloudEngine.IsInteresting(entry)) cloud.Add(entry);
            // Nested archives are reopened from the in-memory bytes, one level deeper.
            if (Detect(entry.Header) is var inner and not ArchiveFormat.None)
                await OpenAsync(new MemoryStream(bytes, false), inner, name, depth + 1);
        }

        async Task OpenAsync(Stream s, ArchiveFormat format, string name, int depth)
        {
            // The container is depth 1, so MaxArchiveDepth 2 opens exactly one nested level.
            if (depth > options.MaxArchiveDepth) return;
            // Top-level entries keep their own name. Nested ones get the inner archive's name as
            // prefix, e.g. "inner.zip/a.exe".
            var prefix = depth == 1 ? "" : name + "/";
            try
            {
                if (format == ArchiveFormat.GZip)
                {
                    await using var gz = new GZipStream(s, CompressionMode.Decompress);
                    // A gzip holds one stream, named after the archive minus its last extension:
                    // "log.txt.gz" → "log.txt".
                    await EntryAsync(name[..^Path.GetExtension(name).Length], gz, depth);
                }
                else if (format == ArchiveFormat.Tar)
                {
                    await using var tar = new TarReader(s);
                    // With copyData false, DataStream reads straight from the archive and is valid
                    // only until the next entry, so each one is consumed before advancing.
                    while (await tar.GetNextEntryAsync(false, ct) is { } e)
                        if (e.DataStream is { } data) await EntryAsync(prefix + e.Name, data, depth);
                }
                else
                {
                    using var zip = new ZipArchive(s);
                    // Entries ending in '/' are directories and have no content.
                    foreach (var e in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
                    {
                        await using var data = e.Open();
                        await EntryAsync(prefix + e.FullName, data, depth);
                    }
                }
            }
            // archivio rovinato o cifrato: resta quello che si è già letto
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException) { }
        }

        await using var file = new FileStream(container.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await OpenAsync(file, Detect(container.Header), container.FileName, 1);
        return new ArchiveScanResult(worst, cloud);
    }

    /// <summary>Il contenuto di un'entry, o null se supera <see cref="TeltarenOptions.MaxArchiveEntrySizeBytes"/>.</summary>
    private async Task<byte[]?> ReadBoundedAsync(Stream data, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        // The limit is checked before each write: an entry of exactly MaxArchiveEntrySizeBytes
        // passes, one byte more returns null.
        for (int n; (n = await data.ReadAsync(chunk, ct)) > 0; buffer.Write(chunk, 0, n))
            if (buffer.Length + n > options.MaxArchiveEntrySizeBytes) return null;
        return buffer.ToArray();
    }
}
