/*
 * Tests the browser notification cleaner against a temporary user folder and an in-memory
 * registry. Each test writes a browser's notification permissions, scans them, blocks the
 * suspicious sites and undoes every fix. The Chrome test drives the running-browser check through
 * a captured flag. The Firefox test mixes an SQLite permission row with a registry policy value.
 * Both check that undo puts back exactly what was there before.
 */
using Microsoft.Data.Sqlite;
using Teltaren.Core;
using Teltaren.Core.Adware;
using Teltaren.Core.Browser;

namespace Teltaren.Tests;

public sealed class BrowserNotificationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;
    private readonly FakeRegistry _registry = new();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Keeps registry values in one dictionary keyed by root, key and value name joined with
    /// backslashes. The cleaner gets this one object as both reader and writer, so each view sees
    /// the other's changes, and tests can seed or inspect values directly.
    /// </summary>
    internal sealed class FakeRegistry : IRegistryReader, IRegistryWriter
    {
        public Dictionary<string, (string Value, string Kind)> Values { get; } = [];
        public bool IsDomainJoined => false;
        public IReadOnlyList<string> Roots() => ["HKLM"];
        /// <summary>
        /// Returns every value whose full path starts with the root and key followed by a
        /// backslash, keyed by the last path segment. For example, the seeded entry ending in
        /// NotificationsAllowedForUrls\1 comes back under the name 1.
        /// </summary>
        public IReadOnlyDictionary<string, string> StringValues(string root, string key) => Values
            .Where(v => v.Key.StartsWith($@"{root}\{key}\", StringComparison.Ordinal))
            .ToDictionary(v => v.Key.Split('\\')[^1], v => v.Value.Value);
        public string? ValueKind(string root, string key, string name) => Values.TryGetValue($@"{root}\{key}\{name}", out var v) ? v.Kind : null;
        public void DeleteValue(string root, string key, string name) => Values.Remove($@"{root}\{key}\{name}");
        public void SetString(string root, string key, string name, string value, string kind) => Values[$@"{root}\{key}\{name}"] = (value, kind);
    }

    /// <summary>
    /// Builds a cleaner that looks at a single user folder under the temporary root and keeps its
    /// own data in a separate data folder. It uses the fake registry for both reading and writing,
    /// and isRunning decides which process names count as an open browser.
    /// </summary>
    private BrowserNotificationCleaner Cleaner(Func<string, bool> isRunning) =>
        new([Path.Combine(_root, "mario")], new TeltarenOptions { DataDirectory = Path.Combine(_root, "data") }, isRunning, _registry, _registry);

    /// <summary>
    /// Turns path parts into a file path inside the test user folder and creates its parent
    /// folders, so tests can write browser profile files straight away.
    /// </summary>
    private string UserFile(params string[] parts)
    {
        var file = Path.Combine([_root, "mario", .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        return file;
    }

    [Fact]
    public void Chrome_spam_is_listed_blocked_only_when_closed_and_undone_byte_for_byte()
    {
        var prefs = UserFile("AppData", "Local", "Google", "Chrome", "User Data", "Default", "Preferences");
        // Three notification exceptions: two allowed (setting 1) and one blocked (setting 2). Scan
        // is expected to return only the two allowed ones.
        File.WriteAllText(prefs, """
            { "profile": { "content_settings": { "exceptions": { "notifications": {
              "https://push-alerts.xyz:443,*": { "last_modified": "13350000000000000", "setting": 1 },
              "https://web.whatsapp.com:443,*": { "setting": 1 },
              "https://old-prize.top:443,*": { "setting": 2 } } } }, "name": "Persona 1" } }
            """);
        // Kept to prove that a refused block leaves the file untouched and that undo restores it
        // byte for byte.
        var original = File.ReadAllBytes(prefs);
        var running = true;
        // The predicate reads the running flag at each call, so flipping the flag later lets the
        // same cleaner see Chrome as closed.
        var cleaner = Cleaner(name => running && name == "chrome");

        var sites = cleaner.Scan();
        Assert.Equal(2, sites.Count);
        var spam = Assert.Single(sites, s => s.Suspicious);
        // The origin drops the port and trailing wildcard of the preferences key, and the profile
        // is the folder name under User Data.
        Assert.Equal(("https://push-alerts.xyz", "push-alerts.xyz", "Google Chrome", "mario", "Default"), (spam.Origin, spam.Host, spam.Browser, spam.User, spam.Profile));
        // Ids must stay the same across scans, because Block receives ids taken from an earlier
        // Scan.
        Assert.Equal(spam.Id, cleaner.Scan().Single(s => s.Suspicious).Id);

        // While Chrome runs, Block does not touch its preferences and names the browser to close
        // instead.
        var refused = cleaner.Block([spam.Id]);
        Assert.Equal(["Google Chrome"], refused.BrowsersToClose);
        Assert.Empty(refused.Blocked);
        Assert.Equal(original, File.ReadAllBytes(prefs));

        running = false;
        var fix = Assert.Single(cleaner.Block([spam.Id]).Blocked);
        // After blocking, only the allowed site that was not suspicious remains in the scan.
        Assert.Contains("web.whatsapp.com", Assert.Single(cleaner.Scan()).Origin);
        Assert.Equal(fix.Id, Assert.Single(cleaner.List()).Id);

        // Undo removes the fix from the list, so undoing it a second time throws
        // KeyNotFoundException.
        cleaner.Undo(fix.Id);
        Assert.Equal(original, File.ReadAllBytes(prefs));
        Assert.Empty(cleaner.List());
        Assert.Throws<KeyNotFoundException>(() => cleaner.Undo(fix.Id));
    }

    [Fact]
    public void Firefox_permission_row_and_policy_value_are_removed_and_put_back()
    {
        var db = UserFile("AppData", "Roaming", "Mozilla", "Firefox", "Profiles", "abc.default-release", "permissions.sqlite");
        // Opens a fresh connection per query with pooling off, so no pooled connection keeps the
        // database file open between queries. Rows come back as comma-joined fields separated by
        // semicolons.
        string Query(string sql)
        {
            using var c = new SqliteConnection($"Data Source={db};Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            var rows = new List<string>();
            while (r.Read()) rows.Add(string.Join(",", Enumerable.Range(0, r.FieldCount).Select(r.GetValue)));
            return string.Join(";", rows);
        }
        // The allowed notification row is the target. The same origin's cookie row and the denied
        // notification row must survive blocking.
        Query("""
            CREATE TABLE moz_perms (id INTEGER PRIMARY KEY, origin TEXT, type TEXT, permission INTEGER, expireType INTEGER, expireTime INTEGER, modificationTime INTEGER);
            INSERT INTO moz_perms (origin, type, permission, expireType, expireTime, modificationTime) VALUES
              ('https://lucky-winner.example', 'desktop-notification', 1, 0, 0, 1700000000000),
              ('https://lucky-winner.example', 'cookie', 1, 0, 0, 1700000000000),
              ('https://quiet.example', 'desktop-notification', 2, 0, 0, 1);
            """);
        const string Notifications = "SELECT origin, permission, expireType, expireTime, modificationTime FROM moz_perms WHERE type = 'desktop-notification' ORDER BY origin";
        var before = Query(Notifications);
        const string PolicyKey = @"HKLM\Software\Policies\Microsoft\Edge\NotificationsAllowedForUrls";
        _registry.Values[$@"{PolicyKey}\1"] = ("https://alerts.click", "String");
        // Only Edge counts as running, so the Firefox database can be edited while the Edge policy
        // change calls for a restart.
        var cleaner = Cleaner(name => name == "msedge");

        var sites = cleaner.Scan();
        Assert.Equal([("Firefox", "https://lucky-winner.example"), ("Policy", "https://alerts.click")], sites.Select(s => (s.Kind, s.Origin)));
        Assert.All(sites, s => Assert.True(s.Suspicious));

        // The policy value changes in the registry rather than in a file, so the running Edge is
        // listed for restarting instead of closing.
        var result = cleaner.Block(sites.Select(s => s.Id));
        Assert.Empty(result.BrowsersToClose);
        Assert.Equal(["Microsoft Edge"], result.RestartNeeded!);
        Assert.Equal("https://quiet.example,2,0,0,1", Query(Notifications));
        Assert.Equal("cookie", Query("SELECT type FROM moz_perms WHERE origin = 'https://lucky-winner.example'"));
        Assert.Empty(_registry.Values);
        var policy = result.Blocked.Single(f => f.Site.Kind == "Policy");
        Assert.Equal((false, PolicyKey, "1"), (policy.FileChanged, policy.PolicyKey, policy.PolicyName));

        // Undoing every listed fix restores the notification row with all its fields and the
        // policy value with its original kind.
        foreach (var fix in cleaner.List()) cleaner.Undo(fix.Id);
        Assert.Equal(before, Query(Notifications));
        Assert.Equal(("https://alerts.click", "String"), _registry.Values[$@"{PolicyKey}\1"]);
    }
}
