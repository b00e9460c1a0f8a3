/*
 * Removes browser policy values found by the scanner and keeps a JSON backup of each one under the
 * data directory so it can be put back. Fix scans again, keeps only the requested findings whose
 * key is allowed, records the value's registry kind, writes the backup and only then deletes the
 * value. List reads the backups back, newest first. Undo rewrites one value from its backup and
 * then deletes that backup file.
 */
using Teltaren.Core.Signatures;
using System.Text.Json;

namespace Teltaren.Core.Adware;

public sealed class AdwareRemediator
{
    private readonly IRegistryReader reader;
    private readonly IRegistryWriter writer;
    private readonly TeltarenOptions options;

    public AdwareRemediator(IRegistryReader reader, IRegistryWriter writer, TeltarenOptions options)
    {
        this.reader = reader;
        this.writer = writer;
        this.options = options;
    }

    private string Dir => Path.Combine(options.DataDirectory, "AdwareFixes");

    public IReadOnlyList<AdwareFinding> Scan() => new BrowserPolicyScanner(reader).Scan();

    public IReadOnlyList<AdwareFix> Fix(IEnumerable<string> findingIds)
    {
        var wanted = findingIds.ToHashSet();
        var done = new List<AdwareFix>();
        // Ids are matched against a fresh scan, not trusted from the caller. An id hashes location
        // plus value, so a value that has changed or vanished no longer matches and is silently
        // skipped.
        foreach (var finding in Scan().Where(f => wanted.Contains(f.Id)))
        {
            var (root, key, name) = Split(finding.Location);

            // Si toglie solo dalle chiavi che Teltaren ha trovato: nessun indirizzo con cui cancellare
            // percorsi diversi da quello letto dallo scanner.
            if (!IsAllowed(key)) continue;
            // The kind is stored so Undo can restore ExpandString values as ExpandString rather
            // than plain String.
            var kind = writer.ValueKind(root, key, name);
            if (kind is null) continue; // già sparita

            var fix = new AdwareFix(Guid.NewGuid(), finding, root, key, name, finding.Value, kind, DateTimeOffset.UtcNow);
            // The backup is written before the delete: if writing it throws, the registry value is
            // left untouched.
            Save(fix);
            writer.DeleteValue(root, key, name);
            done.Add(fix);
        }
        return done;
    }

    public IReadOnlyList<AdwareFix> List()
    {
        if (!Directory.Exists(Dir)) return Array.Empty<AdwareFix>();
        var found = new List<AdwareFix>();
        foreach (var file in Directory.EnumerateFiles(Dir, "*.json"))
        {
            // A backup that cannot be read or parsed is skipped, so one bad file does not hide the
            // others.
            try
            {
                var fix = JsonSerializer.Deserialize<AdwareFix>(File.ReadAllText(file), SignatureDatabase.Json);
                if (fix is not null) found.Add(fix);
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
        return found.OrderByDescending(f => f.FixedAt).ToList();
    }

    public AdwareFix Undo(Guid id)
    {
        var file = Path.Combine(Dir, $"{id}.json");
        var fix = File.Exists(file) ? JsonSerializer.Deserialize<AdwareFix>(File.ReadAllText(file), SignatureDatabase.Json) : null;
        if (fix is null) throw new KeyNotFoundException("Correzione non trovata");
        // The key is checked again because here it comes from a file on disk, not from a scan.
        if (!IsAllowed(fix.Key)) throw new InvalidOperationException("Chiave non ammessa");
        writer.SetString(fix.Root, fix.Key, fix.Name, fix.Value, fix.Kind);
        // The backup is removed only after SetString succeeded, so a failed restore keeps it.
        File.Delete(file);
        return fix;
    }

    private void Save(AdwareFix fix)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, $"{fix.Id}.json"), JsonSerializer.Serialize(fix, SignatureDatabase.Json));
    }

    // Solo gli stessi percorsi letti dallo scanner, comprese le sottochiavi con gli elenchi dei
    // criteri (pagine aperte all'avvio, estensioni forzate).
    private static readonly string[] AllowedKeys =
    {
        @"Software\Policies\Google\Chrome",
        @"Software\Policies\Microsoft\Edge",
        @"Software\Policies\BraveSoftware\Brave",
    };

    /// <summary>
    /// Matches the key itself or any subkey. The trailing backslash stops a sibling such as
    /// "...\ChromeX" from matching.
    /// </summary>
    private static bool IsAllowed(string key) => AllowedKeys.Any(k =>
        key.Equals(k, StringComparison.OrdinalIgnoreCase) ||
        key.StartsWith($@"{k}\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "HKU\S-1-5-21-x\Software\Policies\Google\Chrome\HomepageLocation" gives root
    /// "HKU\S-1-5-21-x", key "Software\Policies\Google\Chrome" and name "HomepageLocation". With
    /// "HKLM" the root is one segment.
    /// </summary>
    internal static (string Root, string Key, string Name) Split(string location)
    {
        var parts = location.Split('\\');
        var keyStart = parts[0] == "HKU" ? 2 : 1;
        return (string.Join('\\', parts[..keyStart]), string.Join('\\', parts[keyStart..^1]), parts[^1]);
    }
}
