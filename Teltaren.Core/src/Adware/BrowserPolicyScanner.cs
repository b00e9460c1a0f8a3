using System.Security.Cryptography;
using System.Text;

namespace Teltaren.Core.Adware;

// Impostazioni dei browser attraverso i criteri di gruppo, che non si tolgono dall'interfaccia del
// programma. Si leggono in HKLM e nello spazio di ogni utente (HKU).
//
// Quando la macchina è in un dominio i criteri arrivano dall'amministratore (è la sede prevista) e
// la voce resta da guardare ma con gravità più bassa. Su una macchina casalinga restano sospette.
public sealed class BrowserPolicyScanner
{
    private readonly IRegistryReader registry;

    public BrowserPolicyScanner(IRegistryReader registry)
    {
        this.registry = registry;
    }

    private static readonly (string Browser, string Key)[] Browsers =
    {
        ("Google Chrome", @"Software\Policies\Google\Chrome"),
        ("Microsoft Edge", @"Software\Policies\Microsoft\Edge"),
        ("Brave", @"Software\Policies\BraveSoftware\Brave"),
    };

    // Criteri che scelgono le pagine o la ricerca del browser, con il nome da mostrare.
    private static readonly Dictionary<string, string> PageSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HomepageLocation"] = "pagina iniziale",
        ["NewTabPageLocation"] = "pagina della nuova scheda",
        ["DefaultSearchProviderSearchURL"] = "motore di ricerca",
        ["DefaultSearchProviderSuggestURL"] = "suggerimenti di ricerca",
        ["DefaultSearchProviderNewTabURL"] = "motore di ricerca nella nuova scheda",
    };

    // Indirizzi di aggiornamento dei negozi ufficiali delle estensioni.
    private static readonly string[] OfficialStores =
    {
        "https://clients2.google.com/service/update2/crx",
        "https://edge.microsoft.com/extensionwebstorebase/v1/crx",
    };

    public IReadOnlyList<AdwareFinding> Scan()
    {
        var found = new List<AdwareFinding>();
        // Computed once per scan: Low on a domain machine, Medium otherwise. A forced extension
        // from an unofficial update address is High either way.
        var severity = registry.IsDomainJoined ? Severity.Low : Severity.Medium;
        foreach (var root in registry.Roots())
        {
            foreach (var (browser, key) in Browsers)
            {
                foreach (var (name, value) in registry.StringValues(root, key))
                {
                    // Only names listed in PageSettings count, and blank values are skipped, so an
                    // empty policy value is never reported.
                    if (PageSettings.TryGetValue(name, out var what) && !string.IsNullOrWhiteSpace(value))
                        found.Add(Finding($"{browser}: {what} imposta da un criterio", root, key, name, value, severity, "Adware.BrowserPolicy"));
                }

                // Both are list policies, stored as numbered values under a subkey of the browser
                // key.
                foreach (var list in new[] { "RestoreOnStartupURLs", "ExtensionInstallForcelist" })
                {
                    var listKey = $@"{key}\{list}";
                    foreach (var (name, value) in registry.StringValues(root, listKey))
                    {
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        if (list == "RestoreOnStartupURLs")
                        {
                            found.Add(Finding($"{browser}: pagina aperta a ogni avvio imposta da un criterio", root, listKey, name, value, severity, "Adware.BrowserPolicy"));
                            continue;
                        }

                        // "id;indirizzo di aggiornamento": fuori dai negozi ufficiali è più grave.
                        var update = value.Contains(';') ? value[(value.IndexOf(';') + 1)..].Trim() : "";
                        // With no ';', or nothing after it, the default update address applies and
                        // counts as official. Example: "id;" followed by any address not starting
                        // with a store prefix gives High.
                        var official = update.Length == 0 ||
                            OfficialStores.Any(s => update.StartsWith(s, StringComparison.OrdinalIgnoreCase));
                        var title = official
                            ? $"{browser}: estensione installata a forza da un criterio"
                            : $"{browser}: estensione installata a forza da fuori dal negozio ufficiale";
                        found.Add(Finding(title, root, listKey, name, value, official ? severity : Severity.High, "Adware.ForcedExtension"));
                    }
                }
            }
        }
        return found;
    }

    private static AdwareFinding Finding(string title, string root, string key, string name, string value, Severity severity, string threat)
    {
        var location = $@"{root}\{key}\{name}";
        // First 16 hex digits (64 bits) of SHA-256 over location, a newline and the value. The
        // same entry gets the same id on every scan, and a changed value gets a new one.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(location + "\n" + value)))[..16];
        return new AdwareFinding(id, title, location, value, severity, threat);
    }
}
