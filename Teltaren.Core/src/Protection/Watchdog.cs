using System.Security.Cryptography;
using System.Text.Json;
using Teltaren.Core.Signatures;
using Microsoft.Extensions.Logging;

namespace Teltaren.Core.Protection;

/// <summary>
/// Vigilanza reciproca dei due servizi: lock di manutenzione, impronte degli eseguibili
/// installati e segnalazione delle manomissioni.
/// </summary>
public static class Watchdog
{
    public const string MainService = "TeltarenService";
    public const string GuardService = "TeltarenGuard";

    public sealed record TamperAlert(DateTimeOffset At, string What);

    /// <summary>Oltre questo tempo dall'ultimo aggiornamento il lock di manutenzione non vale più.</summary>
    public static readonly TimeSpan MaintenanceTimeout = TimeSpan.FromMinutes(10);

    public static string MaintenanceFile(TeltarenOptions o) =>
        Path.Combine(o.DataDirectory, "maintenance.lock");

    public static string TamperFile(TeltarenOptions o) =>
        Path.Combine(o.DataDirectory, "tamper-alert.json");

    /// <summary>Vero finché il lock non scade: chi lo crea deve aggiornarne il timestamp.</summary>
    public static bool InMaintenance(TeltarenOptions o, DateTime utcNow)
    {
        var path = MaintenanceFile(o);
        // A lock counts only while its last write is under ten minutes old. A file last written at
        // 12:00 stops counting at 12:10, so a forgotten lock expires by itself.
        return File.Exists(path) && utcNow - File.GetLastWriteTimeUtc(path) < MaintenanceTimeout;
    }

    /// <summary>Un servizio fermo va riavviato, salvo durante la manutenzione.</summary>
    public static bool ShouldRestart(bool stopped, bool inMaintenance) => stopped && !inMaintenance;

    /// <summary>
    /// Hash SHA-256 dei file .exe e .dll presenti nella cartella d'installazione.
    /// </summary>
    public static Dictionary<string, string> Fingerprint(string installDir)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the top level of the install folder is hashed. Keys are file names compared without
        // regard to case.
        foreach (var f in Directory.EnumerateFiles(installDir)
                     .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                 f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // ReadWrite|Delete: il file può essere aperto anche da altri. Un file illeggibile
                // resta nella mappa con un valore fisso, così una sua modifica emerge nel confronto.
                using var s = new FileStream(f, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                map[Path.GetFileName(f)] = Convert.ToHexString(SHA256.HashData(s));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                map[Path.GetFileName(f)] = "illeggibile";
            }
        }
        return map;
    }

    /// <summary>Nomi dei file aggiunti, rimossi o modificati rispetto alla base, in ordine.</summary>
    public static IReadOnlyList<string> Changes(IReadOnlyDictionary<string, string> baseline,
        IReadOnlyDictionary<string, string> now) =>
        baseline.Keys.Union(now.Keys, StringComparer.OrdinalIgnoreCase)
            .Where(k => !baseline.TryGetValue(k, out var a) || !now.TryGetValue(k, out var b) || a != b)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static void RaiseTamperAlert(TeltarenOptions o, string what)
    {
        Directory.CreateDirectory(o.DataDirectory);
        // Each alert overwrites the previous one, so only the latest alert is kept.
        File.WriteAllText(TamperFile(o),
            JsonSerializer.Serialize(new TamperAlert(DateTimeOffset.UtcNow, what), SignatureDatabase.Json));
    }

    public static TamperAlert? ReadTamperAlert(TeltarenOptions o)
    {
        try
        {
            var path = TamperFile(o);
            // A missing, unreadable or unparsable file reads as no alert.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TamperAlert>(File.ReadAllText(path), SignatureDatabase.Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

}
