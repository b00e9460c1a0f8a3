using System.Text.Json;
using Teltaren.Core.Signatures;

namespace Teltaren.Core;

/// <summary>
/// Scelte fatte dall'interfaccia, salvate accanto ai dati del servizio: al riavvio e dopo un
/// aggiornamento valgono sopra appsettings.json. Null: mai scelto.
/// </summary>
public sealed class UserPreferences
{
    /// <summary>
    /// Null means never chosen, and only values that were set override the configuration.
    /// </summary>
    public bool? QuarantinePotentiallyUnwanted { get; set; }
    public bool? SubmitUnknownSamples { get; set; }
    public bool? WebProtection { get; set; }

    private static string PathFor(TeltarenOptions o) => Path.Combine(o.DataDirectory, "preferences.json");

    public static UserPreferences Load(TeltarenOptions o)
    {
        // A missing or unreadable file gives all-null preferences, so the configuration stands.
        try
        {
            var path = PathFor(o);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path), SignatureDatabase.Json) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    public void Save(TeltarenOptions o)
    {
        var path = PathFor(o);
        Directory.CreateDirectory(o.DataDirectory);
        // Temporary file then move, so preferences.json is never half-written.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, SignatureDatabase.Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
