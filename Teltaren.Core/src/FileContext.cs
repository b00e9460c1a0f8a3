using System.Security.Cryptography;

namespace Teltaren.Core;

/// <summary>
/// Un file da ispezionare: intestazione letta subito, hash e contenuto solo se un motore li chiede,
/// una volta sola. Un'entry d'archivio nasce dai suoi byte e porta il percorso del contenitore.
/// </summary>
public sealed class FileContext
{
    private const int HeaderSize = 4096;
    private readonly long _maxSize;
    private readonly byte[]? _entryBytes;
    private byte[]? _content;
    private string? _sha256;

    public FileContext(string path, long maxSize)
    {
        Path = System.IO.Path.GetFullPath(path);
        FileName = System.IO.Path.GetFileName(Path);
        _maxSize = maxSize;
        // la lunghezza dal file system: dispositivi e pipe (lunghezza 0) non si aprono nemmeno
        Length = new FileInfo(Path).Length;
        // Header is the first min(4096, Length) bytes. A 100-byte file gives a 100-byte header,
        // and an empty one is never opened. The int cast holds because the value is at most 4096.
        var header = new byte[(int)Math.Min(HeaderSize, Length)];
        if (header.Length > 0)
        {
            using var s = Open();
            // Throws if the file shrank after Length was read.
            s.ReadExactly(header);
        }
        Header = header;
    }

    private FileContext(string containerPath, string entryName, byte[] bytes)
    {
        Path = containerPath;
        EntryName = entryName;
        // Backslashes become '/' first, so a nested name like "a.zip/b\c.exe" gives "c.exe".
        FileName = System.IO.Path.GetFileName(entryName.Replace('\\', '/').Split('/')[^1]);
        _entryBytes = bytes;
        // The entry is already in memory, so the size limit never applies to it.
        _maxSize = long.MaxValue;
        Length = bytes.Length;
        Header = bytes.AsMemory(0, Math.Min(HeaderSize, bytes.Length));
    }

    /// <summary>Contesto di un'entry scompattata in memoria.</summary>
    public static FileContext ForArchiveEntry(string containerPath, string entryName, byte[] bytes) =>
        new(containerPath, entryName, bytes);

    public string Path { get; }
    public string FileName { get; }

    /// <summary>Estensione in minuscolo, col punto.</summary>
    public string Extension => System.IO.Path.GetExtension(FileName).ToLowerInvariant();

    public long Length { get; }
    public ReadOnlyMemory<byte> Header { get; }
    /// <summary>
    /// The "MZ" signature in the first two bytes.
    /// </summary>
    public bool IsPortableExecutable => Header.Length >= 2 && Header.Span[0] == 'M' && Header.Span[1] == 'Z';
    public bool IsArchiveEntry => _entryBytes is not null;

    /// <summary>Nome dell'entry nel contenitore (annidate separate da "/"), null per un file vero.</summary>
    public string? EntryName { get; }

    /// <summary>SHA-256 in esadecimale minuscolo, calcolato una volta.</summary>
    public async ValueTask<string> GetSha256Async(CancellationToken ct)
    {
        if (_sha256 is not null) return _sha256;
        byte[] hash;
        if (_entryBytes is not null) hash = SHA256.HashData(_entryBytes);
        else
        {
            await using var s = Open();
            hash = await SHA256.HashDataAsync(s, ct);
        }
        return _sha256 = Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Blocks the caller on a full file read when the hash is not cached yet.
    /// </summary>
    internal string Sha256() => _sha256 ?? GetSha256Async(CancellationToken.None).AsTask().GetAwaiter().GetResult();

    /// <summary>Tutto il contenuto, o null oltre il limite di dimensione.</summary>
    public async ValueTask<byte[]?> GetContentAsync(CancellationToken ct)
    {
        if (_entryBytes is not null) return _entryBytes;
        if (Length > _maxSize) return null;
        // Cached until ReleaseContent. Archive entry bytes are never released.
        return _content ??= await File.ReadAllBytesAsync(Path, ct);
    }

    /// <summary>Libera il contenuto letto (resta l'intestazione).</summary>
    public void ReleaseContent() => _content = null;

    /// <summary>
    /// The share flags let a file that others hold open for writing or deletion still be read.
    /// </summary>
    private FileStream Open() =>
        new(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
