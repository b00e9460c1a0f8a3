/*
 * Finds sites allowed to send notifications in each user's Chromium Preferences files, in Firefox
 * permissions.sqlite databases and in the NotificationsAllowedForUrls registry policy, then blocks
 * the chosen sites and can reverse each block. Scan builds NotificationSite records whose Id
 * hashes the file and the origin. Block runs a fresh scan and matches those Ids, so an Id works
 * only while the same file and origin still exist. Before each change, Save writes a
 * NotificationFix with the original data; Undo reads it back, restores the permission and deletes
 * the fix. Profile files are not touched while their browser runs, but policy values are changed
 * anyway.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Teltaren.Core.Adware;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Browser;

/// <summary>
/// Siti a cui è stato permesso di mandare notifiche: nei profili di Chrome, Edge, Brave e Firefox di ogni
/// utente e nel criterio NotificationsAllowedForUrls. Li elenca, li blocca e rimette com'erano.
/// </summary>
public sealed class BrowserNotificationCleaner(IEnumerable<string> userProfiles, TeltarenOptions options,
    Func<string, bool> isRunning, IRegistryReader registry, IRegistryWriter writer)
{
    /// <summary>
    /// These kind tags are stored on each NotificationSite and decide which branch Block and Undo
    /// take: policy, Firefox or Chromium.
    /// </summary>
    private const string ChromiumKind = "Chromium", FirefoxKind = "Firefox", PolicyKind = "Policy";
    private const string Firefox = "Mozilla Firefox", FirefoxType = "desktop-notification";
    /// <summary>
    /// This column order must match the FirefoxPermission constructor in Block and the VALUES list
    /// of the INSERT in Undo.
    /// </summary>
    private const string Columns = "origin, permission, expireType, expireTime, modificationTime";

    // Browser Chromium: nome, processo, cartella "User Data" sotto il profilo, chiave dei criteri (come BrowserPolicyScanner).
    private static readonly (string Name, string Process, string Data, string Policy)[] Chromium =
    {
        ("Google Chrome", "chrome", Path.Combine("AppData", "Local", "Google", "Chrome", "User Data"), @"Software\Policies\Google\Chrome"),
        ("Microsoft Edge", "msedge", Path.Combine("AppData", "Local", "Microsoft", "Edge", "User Data"), @"Software\Policies\Microsoft\Edge"),
        ("Brave", "brave", Path.Combine("AppData", "Local", "BraveSoftware", "Brave-Browser", "User Data"), @"Software\Policies\BraveSoftware\Brave"),
    };

    private static readonly string FirefoxProfiles = Path.Combine("AppData", "Roaming", "Mozilla", "Firefox", "Profiles");

    // La riga di moz_perms tolta, per rimetterla uguale.
    private sealed record FirefoxPermission(string Origin, long Permission, long ExpireType, long ExpireTime, long ModificationTime);

    // Il valore del criterio cancellato, con il suo tipo nel registro.
    private sealed record PolicyValue(string Value, string Kind);

    /// <summary>
    /// Each fix is stored here as "&lt;Guid&gt;.json", so Undo can find it from the id alone.
    /// </summary>
    private string Dir => Path.Combine(options.DataDirectory, "NotificationFixes");

    /// <summary>Tutti i siti con le notifiche permesse, ognuno giudicato da <see cref="NotificationSpam"/>.</summary>
    public IReadOnlyList<NotificationSite> Scan()
    {
        var found = new List<NotificationSite>();
        foreach (var home in userProfiles)
        {
            // The user is the last segment of the home folder path, so a home of C:\Users\x gives
            // "x".
            var user = Path.GetFileName(home);
            foreach (var b in Chromium)
                foreach (var prefs in Files(Path.Combine(home, b.Data), "Preferences"))
                    found.AddRange(Safe(() => (Notifications(JsonNode.Parse(File.ReadAllText(prefs))) ?? new JsonObject())
                        .Where(p => Setting(p.Value) == 1)
                        .Select(p => Site(b.Name, user, ProfileName(prefs), Canon(p.Key), prefs, ChromiumKind))));

            // Safe wraps each database, so a locked or broken permissions.sqlite adds no sites but
            // does not stop the scan.
            foreach (var db in Files(Path.Combine(home, FirefoxProfiles), "permissions.sqlite"))
                found.AddRange(Safe(() =>
                {
                    using var c = Open(db);
                    using var cmd = Command(c, "SELECT origin FROM moz_perms WHERE type = $type AND permission = 1", "");
                    using var r = cmd.ExecuteReader();
                    var sites = new List<NotificationSite>();
                    while (r.Read()) sites.Add(Site(Firefox, user, ProfileName(db), r.GetString(0), db, FirefoxKind));
                    return sites;
                }));
        }

        // Criterio dei browser: elenco di indirizzi sotto <chiave>\NotificationsAllowedForUrls, in ogni radice.
        foreach (var root in registry.Roots())
            foreach (var b in Chromium)
            {
                // For policy sites the user field holds the registry root, and File is
                // "root\key\name", which AdwareRemediator.Split takes apart again in Block and
                // Undo.
                var key = $@"{b.Policy}\NotificationsAllowedForUrls";
                foreach (var (name, value) in registry.StringValues(root, key))
                    if (!string.IsNullOrWhiteSpace(value))
                        found.Add(Site(b.Name, root, "", value, $@"{root}\{key}\{name}", PolicyKind));
            }
        // DistinctBy keeps the first site for each Id. Two Preferences keys that Canon maps to the
        // same origin in one file, such as with and without ":443", become a single site.
        return found.DistinctBy(s => s.Id).ToList();
    }

    /// <summary>Blocca i siti scelti; un browser aperto non si tocca (riscriverebbe il profilo alla chiusura).</summary>
    public BlockResult Block(IEnumerable<string> ids)
    {
        // Ids that the fresh scan no longer finds are skipped without error and do not appear in
        // the result.
        var wanted = ids.ToHashSet();
        var done = new List<NotificationFix>();
        // The sorted sets list each browser once, in alphabetical order.
        var close = new SortedSet<string>();
        var restart = new SortedSet<string>();
        foreach (var site in Scan().Where(s => wanted.Contains(s.Id)))
        {
            var running = isRunning(Process(site.Browser));
            if (site.Kind == PolicyKind)
            {
                // Il criterio si cancella subito; il browser aperto lo rilegge solo al riavvio.
                var (root, key, name) = AdwareRemediator.Split(site.File);
                // If the value is already gone, the site is skipped and no fix is saved.
                if (writer.ValueKind(root, key, name) is not { } kind) continue;
                // The fix with the value and its registry kind is written to disk before the value
                // is deleted.
                done.Add(Save(new NotificationFix(Guid.NewGuid(), site, JsonSerializer.Serialize(new PolicyValue(site.Origin, kind), SignatureDatabase.Json),
                    null, DateTimeOffset.UtcNow, $@"{root}\{key}", name, FileChanged: false)));
                writer.DeleteValue(root, key, name);
                if (running) restart.Add(site.Browser);
                continue;
            }
            // A running browser would rewrite its profile when it closes, so the site is left
            // alone and the browser goes into the close list.
            if (running)
            {
                close.Add(site.Browser);
                continue;
            }

            if (site.Kind == FirefoxKind)
            {
                // Firefox: la riga del permesso si toglie.
                using var c = Open(site.File);
                FirefoxPermission? row;
                // The match is on origin and type, and only the first row read is kept.
                using (var select = Command(c, $"SELECT {Columns} FROM moz_perms WHERE origin = $origin AND type = $type", site.Origin))
                using (var r = select.ExecuteReader())
                    row = r.Read() ? new(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4)) : null;
                // If no row is found, the permission is already gone and nothing is saved.
                if (row is null) continue;
                // The whole row is serialized so that Undo can insert it back with the same expiry
                // and modification times.
                done.Add(Save(new NotificationFix(Guid.NewGuid(), site, JsonSerializer.Serialize(row, SignatureDatabase.Json), row.Permission, DateTimeOffset.UtcNow)));
                using var delete = Command(c, "DELETE FROM moz_perms WHERE origin = $origin AND type = $type", site.Origin);
                delete.ExecuteNonQuery();
            }
            else
            {
                // Chromium: l'impostazione diventa 2 (blocca). Arrivano qui solo i siti permessi (1).
                var text = File.ReadAllText(site.File);
                // The full Preferences text is saved as the original, and 1 is recorded as the
                // permission to restore.
                done.Add(Save(new NotificationFix(Guid.NewGuid(), site, text, 1, DateTimeOffset.UtcNow)));
                // Apply sets every key that Canon maps to this origin to 2.
                Write(site.File, Apply(text, site.Origin, 2));
            }
        }
        return new BlockResult(done, close.ToList(), restart.ToList());
    }

    /// <summary>Le correzioni salvate, dalla più recente.</summary>
    public IReadOnlyList<NotificationFix> List()
    {
        // If no fix has ever been saved, the result is an empty list.
        if (!Directory.Exists(Dir)) return [];
        var found = new List<NotificationFix>();
        foreach (var file in Directory.EnumerateFiles(Dir, "*.json"))
        {
            try
            {
                // Files that cannot be read or parsed are skipped without error.
                if (JsonSerializer.Deserialize<NotificationFix>(File.ReadAllText(file), SignatureDatabase.Json) is { } fix) found.Add(fix);
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
        return found.OrderByDescending(f => f.FixedAt).ToList();
    }

    /// <summary>Rimette il permesso com'era e dimentica la correzione.</summary>
    public NotificationFix Undo(Guid id)
    {
        // A missing file, or JSON that deserializes to null, ends in KeyNotFoundException.
        var file = Path.Combine(Dir, $"{id}.json");
        var fix = File.Exists(file) ? JsonSerializer.Deserialize<NotificationFix>(File.ReadAllText(file), SignatureDatabase.Json) : null;
        if (fix is null) throw new KeyNotFoundException("Correzione non trovata");
        var site = fix.Site;

        // A policy is restored even while the browser runs, with its saved kind (String or
        // ExpandString).
        if (site.Kind == PolicyKind)
        {
            var (root, key, name) = AdwareRemediator.Split(site.File);
            var value = JsonSerializer.Deserialize<PolicyValue>(fix.OriginalJson, SignatureDatabase.Json)!;
            writer.SetString(root, key, name, value.Value, value.Kind);
        }
        else if (isRunning(Process(site.Browser)))
            throw new InvalidOperationException($"Chiudi {site.Browser} e riprova");
        else if (site.Kind == FirefoxKind)
        {
            var row = JsonSerializer.Deserialize<FirefoxPermission>(fix.OriginalJson, SignatureDatabase.Json)!;
            using var c = Open(site.File);
            // The delete runs before the insert, so any row added since the block is replaced
            // instead of duplicated.
            using var insert = Command(c, "DELETE FROM moz_perms WHERE origin = $origin AND type = $type; " +
                $"INSERT INTO moz_perms (type, {Columns}) VALUES ($type, $origin, $permission, $expireType, $expireTime, $modificationTime)", row.Origin, row);
            insert.ExecuteNonQuery();
        }
        else
        {
            // Se il file è ancora quello scritto dal blocco torna identico; se intanto è cambiato
            // (altri blocchi, il browser) si rimette solo l'impostazione di questo sito.
            var now = File.ReadAllText(site.File);
            // The file is unchanged only if it still equals what Block wrote, which is
            // Apply(original, origin, 2). In that case the original text comes back byte for byte.
            // Otherwise only this origin is set back to OriginalPermission, or to 1 if that is
            // null.
            Write(site.File, now == Apply(fix.OriginalJson, site.Origin, 2) ? fix.OriginalJson : Apply(now, site.Origin, fix.OriginalPermission ?? 1));
        }
        // The fix file is deleted only after the restore succeeds. If an exception happens first,
        // the file stays and the undo can be tried again.
        File.Delete(file);
        return fix;
    }

    private static NotificationSite Site(string browser, string user, string profile, string origin, string file, string kind)
    {
        var (spam, reason) = NotificationSpam.Evaluate(origin);
        // The Id is the first 16 hex digits (64 bits) of SHA-256 over file + "\n" + origin. It
        // stays the same across scans while the path and origin do not change.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file + "\n" + origin)))[..16];
        return new NotificationSite(id, browser, user, profile, origin, NotificationSpam.Host(origin), spam, reason ?? "", file, kind);
    }

    /// <summary>
    /// Any browser name other than Firefox must be in the Chromium table, or First throws.
    /// </summary>
    private static string Process(string browser) => browser == Firefox ? "firefox" : Chromium.First(b => b.Name == browser).Process;

    /// <summary>
    /// The profile name is the parent folder, so "...\User Data\Default\Preferences" gives
    /// "Default".
    /// </summary>
    private static string ProfileName(string file) => Path.GetFileName(Path.GetDirectoryName(file)) ?? "";

    // Il file indicato in ogni sottocartella (un profilo del browser) di dir.
    private static IEnumerable<string> Files(string dir, string name) => Directory.Exists(dir)
        ? Directory.EnumerateDirectories(dir).Select(d => Path.Combine(d, name)).Where(File.Exists)
        : [];

    // Un profilo illeggibile (file rotto o bloccato) non deve nascondere gli altri.
    private static IEnumerable<NotificationSite> Safe(Func<IEnumerable<NotificationSite>> read)
    {
        try { return read().ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or SqliteException) { return []; }
    }

    /// <summary>
    /// The result is null if any step of the path is missing, or if the last node is not an object.
    /// </summary>
    private static JsonObject? Notifications(JsonNode? prefs) =>
        prefs?["profile"]?["content_settings"]?["exceptions"]?["notifications"] as JsonObject;

    /// <summary>
    /// A setting that is missing or not numeric gives null, which is never equal to 1.
    /// </summary>
    private static long? Setting(JsonNode? entry) => entry?["setting"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    // "https://sito.it:443,*" -> "https://sito.it"; i modelli che non sono indirizzi restano come sono.
    private static string Canon(string pattern)
    {
        var origin = pattern.Split(',')[0];
        return Uri.TryCreate(origin, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http", StringComparison.Ordinal)
            ? u.GetLeftPart(UriPartial.Authority) : origin;
    }

    // Le Preferences con l'impostazione delle notifiche dell'origine cambiata.
    private static string Apply(string json, string origin, long setting)
    {
        // Invalid JSON throws here. In Block this is not caught by Safe, so the exception reaches
        // the caller.
        var prefs = JsonNode.Parse(json)!;
        foreach (var (key, entry) in Notifications(prefs) ?? new JsonObject())
            if (Canon(key) == origin && entry is JsonObject o) o["setting"] = setting;
        // The whole document is serialized again, so its formatting can differ from the file. That
        // is why Undo compares the file with Apply output rather than with the text read at block
        // time.
        return prefs.ToJsonString();
    }

    private static void Write(string path, string text)
    {
        // The new text goes to ".tmp" first and then replaces the target in one move, so a reader
        // sees either the old file or the new one, never a half-written file.
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private NotificationFix Save(NotificationFix fix)
    {
        Directory.CreateDirectory(Dir);
        var file = Path.Combine(Dir, $"{fix.Id}.json");
        Write(file, JsonSerializer.Serialize(fix, SignatureDatabase.Json));
        return fix;
    }

    private static SqliteConnection Open(string db)
    {
        // ReadWrite mode does not create a missing database. With pooling off, the file is
        // released when the connection is disposed.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Every command binds $origin and $type. When a row is given, its four numeric columns are
    /// also bound for the INSERT in Undo.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql, string origin, FirefoxPermission? row = null)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$origin", origin);
        cmd.Parameters.AddWithValue("$type", FirefoxType);
        if (row is not null)
        {
            cmd.Parameters.AddWithValue("$permission", row.Permission);
            cmd.Parameters.AddWithValue("$expireType", row.ExpireType);
            cmd.Parameters.AddWithValue("$expireTime", row.ExpireTime);
            cmd.Parameters.AddWithValue("$modificationTime", row.ModificationTime);
        }
        return cmd;
    }
}
