namespace Teltaren.Core.Browser;

/// <summary>
/// Siti che chiedono il permesso di mandare notifiche: ormai il modo più comune per finire su una pagina di truffa.
///
/// Qui gli host/nomi spam non ci sono:
/// il motore decide con delle regole di forma, aiutate da un elenco breve di siti legittimi.
/// </summary>
public static class NotificationSpam
{
    // Parole che stanno nel nome di chi chiede tenere il permesso e fare pubblicità, oppure di chi
    // prende finti premi: sono i soggetti tipici delle pagine da cui arrivano le false notifiche.
    private static readonly string[] Keywords = new[]
    {
        // Permesso di notifiche e pulsanti finti ("iscriviti" invece del permesso vero).
        "push", "notif", "allow", "click",
        // Pagine di verifica che lanciano il permesso: finte CAPTCHA e simili.
        "captcha", "robot", "verify",
        // Finti premi, buoni, vincite: "congratulazioni, hai vinto" con un pulsante.
        "prize", "winner", "reward", "gift", "lucky", "bonus",
        // Finti avvisi di virus e finti pulitori.
        "virus", "antivir", "security-alert", "cleaner", "booster", "optimizer",
        // Settori in cui si concentrano questi siti (e i relativi criteri di ricerca).
        "dating", "adult", "xxx", "casino", "loan", "crypto-", "video-download", "converter",
    };

    // Estensioni di dominio molto usate da questi siti (la registrazione costa poco).
    private static readonly HashSet<string> SpamTlds = new(StringComparer.Ordinal)
    {
        "xyz", "top", "site", "online", "club", "icu", "buzz", "live",
        "space", "click", "monster", "cfd", "sbs", "rest", "quest", "cyou", "bond",
        "lol", "win", "loan", "date",
    };

    // Siti che devono poter chiedere le notifiche: messaggistica, mail, social, videoconferenze e
    // servizi che avvisano davvero. L'elenco non è ampio: basta a non impedirne l'uso normale.
    private static readonly string[] Trusted = new[]
    {
        "google.com", "youtube.com", "gmail.com",
        "facebook.com", "messenger.com", "instagram.com", "whatsapp.com", "web.whatsapp.com",
        "telegram.org", "x.com", "twitter.com", "linkedin.com",
        "microsoft.com", "live.com", "office.com", "outlook.com", "teams.microsoft.com",
        "slack.com", "discord.com", "zoom.us", "github.com",
        "amazon.it", "amazon.com", "ebay.it", "netflix.com", "spotify.com",
        "aruba.it", "poste.it", "corriere.it", "repubblica.it", "gazzetta.it", "ansa.it",
        "subito.it", "booking.com", "airbnb.com", "trello.com", "notion.so",
        "pushbullet.com", "pushover.net",
    };

    /// <summary>Da dove viene il permesso richiesto, senza parti inutili (origine del tipo "https://sito.it:443,*").</summary>
    public static string Host(string origin)
    {
        string host = origin.Split(',')[0];
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        host = host.Split('/')[0];
        // "[*.]" is the wildcard that covers all subdomains, so it is dropped to leave the bare
        // host.
        if (host.StartsWith("[*.]", StringComparison.Ordinal)) host = host[4..];
        var colon = host.LastIndexOf(':');
        if (colon > 0) host = host[..colon]; // rimuove la porta
        return host.ToLowerInvariant();
    }

    /// <summary>Il sito sta in un elenco di siti di cui fidarsi.</summary>
    public static bool IsTrusted(string origin)
    {
        var host = Host(origin);
        // The leading dot makes "mail.google.com" match "google.com", while "notgoogle.com" does
        // not.
        return Trusted.Any(t => host == t || host.EndsWith("." + t, StringComparison.Ordinal));
    }

    /// <summary>Spiegazione se l'origin è un sito da notifiche pubblicitarie, altrimenti null.</summary>
    public static (bool Spam, string? Reason) Evaluate(string origin)
    {
        var host = Host(origin);
        // Trusted sites are excluded before any rule, so a keyword, a TLD or a random-looking name
        // never flags them.
        if (IsTrusted(origin)) return (false, null);

        var parts = host.Split('.');
        var tld = parts[^1];
        // A host with no dots is its own name and its own TLD.
        var name = parts.Length >= 2 ? parts[^2] : host;

        // Keywords are searched in the whole host, subdomains included, so "push.sito.it" matches
        // "push".
        var keyword = Keywords.FirstOrDefault(k => host.Contains(k, StringComparison.Ordinal));
        if (keyword is not null) return (true, $"nome tipico dei siti di notifiche pubblicitarie (\"{keyword}\")");
        if (SpamTlds.Contains(tld)) return (true, $"dominio .{tld}, molto usato dai siti di notifiche pubblicitarie");
        if (LooksRandom(name)) return (true, "nome del sito generato a caso");
        return (false, null);
    }

    // I domini di questi siti sono spesso impronunciabili: molte cifre e consonanti in fila.
    // I siti veri, anche corti, hanno delle vocali.
    internal static bool LooksRandom(string name)
    {
        var letters = name.Where(char.IsLetter).ToArray();
        // Names shorter than 7 characters are never judged random, so short real names pass.
        if (name.Length < 7) return false;
        // For example, "a8x3k9zq" has 8 characters, 3 digits and 5 letters, so it counts as
        // random.
        if (name.Count(char.IsDigit) >= 3 && letters.Length >= 3) return true;
        var vowels = letters.Count(c => "aeiouy".Contains(char.ToLowerInvariant(c)));
        // Fewer than one vowel in five letters, with y counted as a vowel. "xkcdqwrtzp" (10
        // letters, no vowels) is random; "wikipedia" (4 vowels, 20 ≥ 9) is not.
        return letters.Length >= 8 && vowels * 5 < letters.Length;
    }
}
