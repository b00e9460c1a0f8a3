namespace Teltaren.Core;

/// <summary>Impostazioni del motore, lette dalla sezione "Teltaren" della configurazione.</summary>
public sealed class TeltarenOptions
{
    /// <summary>
    /// Folders that follow DataDirectory until they are set explicitly.
    /// </summary>
    private string? _quarantine, _reports, _updates;

    /// <summary>Dati del servizio: su Windows C:\ProgramData\Teltaren.</summary>
    public string DataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Teltaren");

    public string QuarantineDirectory
    {
        // Derived on every read, so changing DataDirectory also moves this folder unless it was
        // set.
        get => _quarantine ?? Path.Combine(DataDirectory, "Quarantine");
        set => _quarantine = value;
    }

    public string ReportsDirectory
    {
        get => _reports ?? Path.Combine(DataDirectory, "Reports");
        set => _reports = value;
    }

    public string UpdatesDirectory
    {
        get => _updates ?? Path.Combine(DataDirectory, "Updates");
        set => _updates = value;
    }

    /// <summary>Cartelle mai analizzate.</summary>
    public List<string> ExcludedPaths { get; set; } = [];

    /// <summary>Worker di ispezione di una scansione.</summary>
    public int Parallelism { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);

    /// <summary>Oltre questa dimensione il contenuto non si legge: resta l'hash e l'intestazione.</summary>
    public long MaxFileSizeBytes { get; set; } = 64L << 20;

    public bool AutoQuarantine { get; set; } = true;

    public bool QuarantinePotentiallyUnwanted { get; set; }

    public bool RealTimeProtection { get; set; } = true;

    /// <summary>Cartelle osservate dalla protezione in tempo reale; vuoto: tutti i volumi fissi.</summary>
    public List<string> RealTimePaths { get; set; } = [];

    public bool WebProtection { get; set; }

    /// <summary>File hosts usato dalla protezione web; null: quello del sistema.</summary>
    public string? HostsFile { get; set; }

    /// <summary>Porte locali su cui la protezione web risponde ai siti bloccati.</summary>
    public int WebBlockHttpPort { get; set; } = 80;

    public int WebBlockHttpsPort { get; set; } = 443;

    /// <summary>Si guarda dentro gli archivi.</summary>
    public bool ScanArchives { get; set; } = true;

    /// <summary>Limiti contro gli archivi bomba: annidamento, dimensione e numero delle entry.</summary>
    public int MaxArchiveDepth { get; set; } = 3;

    /// <summary>
    /// 32L &lt;&lt; 20 is 32 MiB.
    /// </summary>
    public long MaxArchiveEntrySizeBytes { get; set; } = 32L << 20;

    public int MaxArchiveEntries { get; set; } = 10_000;

    /// <summary>Ora della scansione rapida pianificata ogni giorno; null: nessuna.</summary>
    public TimeOnly? ScheduledQuickScan { get; set; }

    public CloudOptions Cloud { get; set; } = new();

    public UpdateOptions Updates { get; set; } = new();
}

/// <summary>Gateway cloud Teltaren.</summary>
public sealed class CloudOptions
{
    public bool Enabled { get; set; }

    public string? BaseUrl { get; set; }

    public string? ApiKey { get; set; }

    /// <summary>
    /// 30 seconds by default.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Invio al cloud dei campioni che nessuno riconosce (scelta dell'utente).</summary>
    public bool SubmitUnknownSamples { get; set; }

    /// <summary>
    /// 32L &lt;&lt; 20 is 32 MiB.
    /// </summary>
    public long MaxSubmitSizeBytes { get; set; } = 32L << 20;

    /// <summary>
    /// Hourly by default.
    /// </summary>
    public TimeSpan SignatureUpdateInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Chiave pubblica ECDSA P-256 (SubjectPublicKeyInfo in base64) che firma il manifest degli
    /// aggiornamenti e la lista dei siti bloccati. Vuota: nulla di firmato è accettato.
    /// </summary>
    public string? PublicKey { get; set; }
}

public sealed class UpdateOptions
{
    /// <summary>
    /// Every six hours by default.
    /// </summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(6);
}
