/*
 * Keeps each quarantined file as three files sharing a GUID name: the content XOR-encoded with a
 * random 32-byte key, the JSON metadata, and the key. QuarantineAsync writes all three before
 * touching the original. It then escalates from a plain delete to killing processes that run the
 * file, and finally to deletion at reboot. RestoreAsync runs the same XOR copy in reverse,
 * allow-lists the hash and drops the entry. _gate lets only one of these two methods run at a
 * time; List and Delete do not take it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Teltaren.Core.Signatures;
using Microsoft.Extensions.Logging;

namespace Teltaren.Core.Quarantine;

/// <summary>
/// Il contenuto dei file in quarantena viene offuscato (XOR con chiave casuale salvata a parte).
/// </summary>
public sealed class QuarantineManager
{
    private const string DataExt = ".gq";
    private const string MetaExt = ".json";
    private readonly string _dir;
    private readonly ILogger _log;
    private readonly AllowList _allow;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public QuarantineManager(TeltarenOptions options, AllowList allow, ILogger<QuarantineManager>? log = null)
    {
        _dir = options.QuarantineDirectory;
        _allow = allow;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<QuarantineManager>.Instance;
        Directory.CreateDirectory(_dir);
    }

    public IReadOnlyList<QuarantineItem> List()
    {
        var items = new List<QuarantineItem>();
        // Only metadata files are enumerated, so an entry whose .json is missing is not listed.
        foreach (var meta in Directory.EnumerateFiles(_dir, "*" + MetaExt))
        {
            try
            {
                var item = JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(meta), SignatureDatabase.Json);
                if (item != null) items.Add(item);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                _log.LogWarning("Metadati quarantena illeggibili: {File}", meta);
            }
        }
        return items.OrderByDescending(i => i.QuarantinedAt).ToList();
    }

    /// <summary>
    /// Sposta il file in quarantena. Se è in uso viene terminato il processo; se resta un blocco
    /// lo si cancella al riavvio successivo.
    /// </summary>
    public async Task<RemovalResult> QuarantineAsync(Detection detection, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct);
        try
        {
            var path = detection.Path;
            if (!File.Exists(path))
                return new RemovalResult(RemovalOutcome.Failed, null, "Il file non esiste più");

            var id = Guid.NewGuid();
            // Each item gets a fresh key, and the same key is needed again to restore it.
            var key = RandomNumberGenerator.GetBytes(32);
            var dataPath = Path.Combine(_dir, id + DataExt);

            (long Size, string Sha) copy;
            try
            {
                copy = await CopyObfuscatedAsync(path, dataPath, key, ct);
            }
            catch (IOException)
            {
                // An IOException on the first copy, such as a sharing violation, kills the
                // processes running the file and retries once after 500 ms. A second failure goes
                // to the outer catch.
                TerminateProcessesUsing(path);
                await Task.Delay(500, ct);
                copy = await CopyObfuscatedAsync(path, dataPath, key, ct);
            }

            var item = new QuarantineItem(
                id,
                path,
                detection.ArchiveEntry is null ? detection.ThreatName : $"{detection.ThreatName} (in {detection.ArchiveEntry})",
                copy.Sha,
                copy.Size,
                DateTimeOffset.UtcNow);

            // Metadata and key are written before the original is removed, so the entry can be
            // restored even when the deletion fails.
            await File.WriteAllTextAsync(Path.Combine(_dir, id + MetaExt), JsonSerializer.Serialize(item, SignatureDatabase.Json), ct);
            await File.WriteAllBytesAsync(Path.Combine(_dir, id + ".key"), key, ct);

            if (TryDelete(path))
            {
                _log.LogWarning("Messo in quarantena {Path} ({Threat})", path, detection.ThreatName);
                return new RemovalResult(RemovalOutcome.Quarantined, item, null);
            }

            // A delete can fail because a process still runs the file, so killing that process
            // allows one more attempt.
            TerminateProcessesUsing(path);
            if (TryDelete(path))
                return new RemovalResult(RemovalOutcome.Quarantined, item, null);

            if (OperatingSystem.IsWindows() && ScheduleDeleteOnReboot(path))
            {
                _log.LogWarning("{Path} è bloccato: verrà rimosso al riavvio", path);
                return new RemovalResult(RemovalOutcome.PendingReboot, item, null);
            }
            // The copy stays in quarantine, so the returned item is still set alongside the
            // failure.
            return new RemovalResult(RemovalOutcome.Failed, item, "Impossibile eliminare il file originale");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogError(ex, "Quarantena di {Path} non riuscita", detection.Path);
            return new RemovalResult(RemovalOutcome.Failed, null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Ripristina il file. Restituisce il percorso usato aggirando un eventuale conflitto.</summary>
    public async Task<string> RestoreAsync(Guid id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Throws KeyNotFoundException when the id has no metadata file.
            var item = Load(id);
            var target = item.OriginalPath;
            if (File.Exists(target))
            {
                // meglio non sovrascrivere un file reale con quello di quarantena
                var dir = Path.GetDirectoryName(target)!;
                var name = Path.GetFileNameWithoutExtension(target) + " (ripristinato)" + Path.GetExtension(target);
                // If a.exe already exists, the target becomes "a (ripristinato).exe". If that also
                // exists, it becomes "a (ripristinato 2).exe", then 3, and so on until a free name
                // is found.
                target = Path.Combine(dir, name);
                // e nemmeno un file già ripristinato da un'altra voce con lo stesso percorso
                for (var n = 2; File.Exists(target); n++)
                    target = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(item.OriginalPath)} (ripristinato {n}){Path.GetExtension(item.OriginalPath)}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var key = await File.ReadAllBytesAsync(Path.Combine(_dir, id + ".key"), ct);
            // XOR with the same key is its own inverse, so the encoding copy rebuilds the original
            // bytes. The size and hash it returns describe the encoded input and are ignored.
            await CopyObfuscatedAsync(Path.Combine(_dir, id + DataExt), target, key, ct);
            if (item.Sha256 is not null) _allow.Add(item.Sha256, item.OriginalPath);
            // The entry's files are removed only after the copy has succeeded; an exception before
            // this point leaves the entry intact.
            DeleteEntry(id);
            _log.LogWarning("Ripristinato dalla quarantena: {Path}", target);
            return target;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Delete(Guid id)
    {
        // Load is called only for the KeyNotFoundException it throws on an unknown id.
        Load(id);
        DeleteEntry(id);
    }

    private QuarantineItem Load(Guid id)
    {
        var meta = Path.Combine(_dir, id + MetaExt);
        if (!File.Exists(meta)) throw new KeyNotFoundException($"Elemento di quarantena {id} inesistente");
        return JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(meta), SignatureDatabase.Json)!;
    }

    private void DeleteEntry(Guid id)
    {
        // Each file is deleted only if present, so a partly written entry is cleared as well.
        foreach (var ext in new[] { DataExt, MetaExt, ".key" })
        {
            var p = Path.Combine(_dir, id + ext);
            if (File.Exists(p)) File.Delete(p);
        }
    }

    private static async Task<(long Size, string Sha)> CopyObfuscatedAsync(string src, string dst, byte[] key, CancellationToken ct)
    {
        // These share flags allow copying a file that others keep open for writing or deletion.
        await using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long pos = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The hash covers the plain bytes before the XOR, so Sha256 identifies the original
            // content.
            sha.AppendData(buffer, 0, read);
            for (var i = 0; i < read; i++)
                buffer[i] ^= key[(int)((pos + i) % key.Length)];
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            pos += read;
        }
        // Returns the total byte count and a lowercase hex hash. An empty file gives size 0 and
        // the hash of empty input.
        return (pos, Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    private static bool TryDelete(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            // Read-only files cannot be deleted, so these attributes are reset to Normal first.
            if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            // Success is judged by checking the path again. A path that is already gone makes
            // GetAttributes throw, so the method reports false.
            return !File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Termina il processo che esegue il file. È il caso tipico di malware che si rilancia o che
    /// tiene il file aperto per rimanere residente.
    /// </summary>
    private void TerminateProcessesUsing(string path)
    {
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // MainModule throws for processes that cannot be inspected or have exited, and the
                // catch below skips them.
                var image = process.MainModule?.FileName;
                // Compares full image paths with the quarantined path, ignoring case.
                if (image is null || !string.Equals(Path.GetFullPath(image), path, StringComparison.OrdinalIgnoreCase))
                    continue;
                _log.LogWarning("Termino il processo {Pid} ({Name}) che esegue {Path}", process.Id, process.ProcessName, path);
                // Kills the whole process tree, then waits at most 3 s for it to exit.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            }
            catch
            {
                // processo di sistema o già terminato: non accessibile, va bene così
            }
            finally
            {
                // Each Process returned by GetProcesses is disposed, whether or not it matched.
                process.Dispose();
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);

    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    /// <summary>
    /// With a null replacement and the delay flag, Windows registers the file for deletion at the
    /// next boot. The return value reports whether that registration succeeded.
    /// </summary>
    private static bool ScheduleDeleteOnReboot(string path) => MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
}
