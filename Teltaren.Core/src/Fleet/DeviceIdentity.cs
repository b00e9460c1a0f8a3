using System.Text.Json;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Fleet;

/// <summary>Credenziali del dispositivo ottenute con l'iscrizione.</summary>
public sealed record DeviceCredentials(Guid DeviceId, string DeviceSecret, string Group);

/// <summary>Identità e segreto del dispositivo su disco, letti e scritti sia dal servizio
/// sia dall'interfaccia.</summary>
public static class DeviceIdentity
{
    public static string PathFor(TeltarenOptions o) =>
        Path.Combine(o.DataDirectory, "device.json");

    /// <summary>Senza questo lock chi si iscrive intanto che il servizio legge può vedere
    /// un'identità a metà assegnamento o cancellarla con Forget.</summary>
    private static readonly object Lock = new();

    private static DeviceCredentials? _current;
    private static string? _loadedFrom;

    /// <summary>
    /// The cache is keyed on the path. Once a path is loaded, even with a null or failed result,
    /// the file is not read again until Save, Forget or a different DataDirectory.
    /// </summary>
    public static DeviceCredentials? Load(TeltarenOptions o)
    {
        var path = PathFor(o);
        lock (Lock)
        {
            if (_loadedFrom == path)
            {
                return _current;
            }
            try
            {
                _current = File.Exists(path)
                    ? JsonSerializer.Deserialize<DeviceCredentials>(File.ReadAllText(path), SignatureDatabase.Json)
                    : null;
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // A missing, unreadable or malformed file all count as not enrolled, and that null
                // is cached.
                _current = null;
            }
            _loadedFrom = path;
            return _current;
        }
    }

    public static void Save(TeltarenOptions o, DeviceCredentials c)
    {
        var path = PathFor(o);
        Directory.CreateDirectory(o.DataDirectory);
        lock (Lock)
        {
            // Writing to .tmp and then renaming means a concurrent reader never sees half-written
            // JSON.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(c, SignatureDatabase.Json));
            File.Move(path + ".tmp", path, overwrite: true);
            _current = c;
            _loadedFrom = path;
        }
    }

    public static void Forget(TeltarenOptions o)
    {
        lock (Lock)
        {
            var path = PathFor(o);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            _current = null;
            // Marking the path as loaded makes later Loads return null without touching the disk.
            _loadedFrom = path;
        }
    }
}
