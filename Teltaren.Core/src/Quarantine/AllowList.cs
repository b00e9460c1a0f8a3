/*
 * Keeps a persisted map from SHA-256 hash to note, loaded from allowlist.json in the data
 * directory once at construction. Lookups read only memory. Each Add updates memory first, then
 * rewrites the whole file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Quarantine;

/// <summary>SHA-256 hashes the user has explicitly trusted — never flagged again.</summary>
public sealed class AllowList
{
    private readonly string _path;
    private readonly ConcurrentDictionary<string, string> _items;
    private readonly object _save = new();

    public AllowList(TeltarenOptions options)
    {
        _path = Path.Combine(options.DataDirectory, "allowlist.json");
        // Case-insensitive keys let uppercase and lowercase hex forms of one hash match the same
        // entry.
        _items = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(_path))
        {
            Dictionary<string, string>? loaded =
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path), SignatureDatabase.Json);
            // A file containing JSON null yields null here and is treated as empty.
            foreach (KeyValuePair<string, string> kv in loaded ?? [])
                _items[kv.Key] = kv.Value;
        }
    }

    public bool Contains(string sha256) => _items.ContainsKey(sha256);

    public void Add(string sha256, string note)
    {
        _items[sha256] = note;
        // The lock stops two concurrent Add calls from writing the file at once.
        lock (_save)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_items, SignatureDatabase.Json));
        }
    }
}
