using System.Text;

namespace Teltaren.Core.Engines;

/// <summary>
/// Euristica statica di fallback: intercetta comportamenti tipici del malware
/// (doppia estensione, payload con entropia alta, script offuscati) anche quando
/// l'hash non è ancora noto.
/// </summary>
public sealed class HeuristicEngine : IDetectionEngine
{
    public int Order => 30;
    public string Name => "Euristica";

    private static readonly HashSet<string> ExecutableExtensions = new()
    {
        ".exe", ".scr", ".com", ".pif", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".hta", ".ps1", ".lnk", ".msi"
    };

    private static readonly HashSet<string> DocumentExtensions = new()
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".jpg", ".jpeg", ".png",
        ".gif", ".txt", ".mp3", ".mp4", ".zip", ".rar"
    };

    private static readonly HashSet<string> ScriptExtensions = new()
    {
        ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".bat", ".cmd"
    };

    /// <summary>Estensioni che non sono mai eseguibili: se iniziano con "MZ" sono camuffamenti.</summary>
    private static readonly HashSet<string> NonPeExtensions = new()
    {
        ".jpg", ".jpeg", ".png", ".gif", ".pdf", ".txt", ".doc", ".docx", ".xls", ".xlsx",
        ".mp3", ".mp4"
    };

    // Indicatori di offuscamento/injection negli script. Ogni match vale punti; servono più segnali insieme.
    private static readonly (string Pattern, int Weight)[] ScriptIndicators =
    [
        ("-encodedcommand", 35), (" -enc ", 30), ("frombase64string", 25),
        ("invoke-expression", 20), ("iex(", 20), ("downloadstring", 25), ("downloadfile", 20),
        ("invoke-webrequest", 10), ("net.webclient", 15), ("-windowstyle hidden", 20), ("-w hidden", 20),
        ("bypass", 10), ("set-mppreference", 40), ("add-mppreference -exclusionpath", 50),
        ("vssadmin delete shadows", 60), ("wbadmin delete catalog", 50), ("bcdedit /set {default} recoveryenabled no", 50),
        ("wscript.shell", 10), ("shell.application", 10), ("schtasks /create", 15),
        ("reg add hkcu\\software\\microsoft\\windows\\currentversion\\run", 30), ("currentversion\\run", 15),
        ("certutil -urlcache", 40), ("bitsadmin /transfer", 30), ("mshta http", 40), ("regsvr32 /s /n /u /i:http", 60),
    ];

    // Cartelle per utente dove eseguibili e script hanno sempre valore di sospetto.
    private static readonly string[] SuspiciousFolders =
    [
        @"\appdata\local\temp\", @"\appdata\roaming\", @"\users\public\", @"\programdata\", @"\windows\temp\"
    ];

    // Strumenti di sistema che un collegamento camuffato da documento non deve avviare.
    private static readonly string[] AttackTools =
    [
        "powershell", "pwsh.exe", "cmd.exe", "mshta", "wscript", "cscript",
        "rundll32", "regsvr32", "msiexec", "bitsadmin", "certutil", "conhost",
        "forfiles", "curl.exe", "explorer.exe /root",
    ];

    // Punteggio minimo per segnalare un file come sospetto.
    internal const int SuspiciousThreshold = 60;

    /// <summary>True se il collegamento contiene il nome di uno strumento di sistema usato negli attacchi.</summary>
    internal static async ValueTask<bool> ShortcutLaunchesAttackToolAsync(FileContext file, CancellationToken ct)
    {
        // I .lnk sono pochi KB: file più grandi non vengono letti.
        if (file.Length > 1024 * 1024) return false;
        var content = await file.GetContentAsync(ct);
        if (content is null) return false;

        // Latin1 maps every byte to one char, so no byte is lost. The UTF-16 decode drops an odd
        // trailing byte: 1001 bytes become 500 chars.
        var ascii = Encoding.Latin1.GetString(content);
        // Il target può essere in ANSI o in UTF-16: si cercano entrambe le forme.
        var utf16 = Encoding.Unicode.GetString(content, 0, content.Length & ~1);
        return AttackTools.Any(tool => ascii.Contains(tool, StringComparison.OrdinalIgnoreCase)
                                 || utf16.Contains(tool, StringComparison.OrdinalIgnoreCase));
    }

    public async ValueTask<Detection?> InspectAsync(FileContext file, CancellationToken ct)
    {
        var score = 0;
        var reasons = new List<string>();

        var name = file.FileName.ToLowerInvariant();
        var ext = file.Extension;
        // Slashes are normalized so the backslash patterns in SuspiciousFolders match either path
        // form.
        var path = file.Path.ToLowerInvariant().Replace('/', '\\');

        // 1. Doppia estensione: "foto.jpg.exe", "fattura.pdf.scr"
        var inner = Path.GetExtension(Path.GetFileNameWithoutExtension(name));
        // Per i .lnk conta solo se il collegamento avvia uno strumento di sistema.
        bool doubleExt = ExecutableExtensions.Contains(ext) && DocumentExtensions.Contains(inner)
            && (ext != ".lnk" || await ShortcutLaunchesAttackToolAsync(file, ct));
        // A double extension alone reaches the threshold, so it is always reported. RtlOverride
        // and DisguisedExecutable (70 each) are also enough alone. The folder (10) and entropy
        // (20) checks together reach only 30.
        if (doubleExt) { score += SuspiciousThreshold; reasons.Add("DoubleExtension"); }

        // 2. RTL override nel nome ("\u202E" nasconde l'estensione reale in UI)
        if (file.FileName.Contains('\u202E')) { score += 70; reasons.Add("RtlOverride"); }

        // 3. Eseguibile mascherato da documento.
        if (file.Length >= 2 && NonPeExtensions.Contains(ext) && file.IsPortableExecutable)
        { score += 70; reasons.Add("DisguisedExecutable"); }

        // 4. Eseguibile in cartella tipica di droppers (da solo non basta a segnalare).
        if (file.IsPortableExecutable && SuspiciousFolders.Any(path.Contains)) { score += 10; reasons.Add("ExecutableInUserWritableFolder"); }

        // 5. Entropia alta = contenuto packed/cifrato (non per forza malevolo, ma da attenzionare).
        if (file.IsPortableExecutable && file.Length > 4096)
        {
            var content = await file.GetContentAsync(ct);
            // The entropy is computed over the whole file.
            if (content is not null && Entropy(content) > 7.6) { score += 20; reasons.Add("HighEntropy"); }
        }

        // 6. Script con contenuto offuscato o tipico di attacco.
        if (ScriptExtensions.Contains(ext) && file.Length < 2 * 1024 * 1024)
        {
            var content = await file.GetContentAsync(ct);
            if (content is not null)
            {
                var text = DecodeScript(content);
                var w = 0;
                foreach (var (p, s) in ScriptIndicators)
                    if (text.Contains(p, StringComparison.OrdinalIgnoreCase)) w += s;
                // A Base64 run of at least 400 chars adds 25 to the script weight.
                if (LongBase64Run(text) >= 400) w += 25;
                // The script weight is capped at 100. For example, "-encodedcommand" (35) plus
                // "bypass" (10) gives 45, not flagged on its own; adding "-w hidden" (20) gives
                // 65, which is flagged.
                if (w > 0) { score += Math.Min(w, 100); reasons.Add("SuspiciousScript"); }
            }
        }

        if (score < SuspiciousThreshold) return null;
        // Reasons follow the order of the checks, for example
        // "Heur.DoubleExtension.SuspiciousScript".
        var threatName = "Heur." + string.Join('.', reasons);
        return Detection.Create(file, threatName, Severity.Suspicious, Name);
    }

    /// <summary>Entropia di Shannon in bit per byte (max 8): contenuto casuale è vicino a 8.</summary>
    internal static double Entropy(ReadOnlySpan<byte> data)
    {
        // 256 counters of 4 bytes each, 1 KB on the stack.
        Span<int> counts = stackalloc int[256];
        foreach (var b in data) counts[b]++;
        // Empty data leaves every count at zero, so the loop adds nothing and the result is 0,
        // with no division. Two byte values in equal shares give exactly 1 bit.
        double entropy = 0, size = data.Length;
        foreach (var c in counts)
        {
            if (c == 0) continue;
            var p = c / size;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    private static string DecodeScript(byte[] content)
    {
        // I .ps1 arrivano spesso come UTF-16 (BOM FF FE): leggerli come UTF-8 non
        // troverebbe mai gli indicatori.
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return Encoding.Unicode.GetString(content, 2, content.Length - 2);
        // Without the FF FE BOM, the content is decoded as UTF-8, and invalid sequences become
        // replacement chars.
        return Encoding.UTF8.GetString(content);
    }

    // Lunghezza della sequenza più lunga di caratteri Base64, in una sola passata.
    private static int LongBase64Run(string text)
    {
        int best = 0, cur = 0;
        foreach (var c in text)
        {
            // '=' counts as Base64, so padding extends a run. Non-ASCII letters and digits break a
            // run.
            var base64 = char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=';
            if (base64) cur++;
            else { best = Math.Max(best, cur); cur = 0; }
        }
        // The final Max covers a run that reaches the end of the text.
        return Math.Max(best, cur);
    }
}
