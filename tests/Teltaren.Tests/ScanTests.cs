using Teltaren.Core;
using Teltaren.Core.Engines;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Scanning;
using Teltaren.Core.Signatures;

namespace Teltaren.Tests;

public sealed class ScanTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Il motore di scansione montato come lo monta Program.cs, con i dati in una cartella temporanea.</summary>
    internal static (ScanEngine Engine, QuarantineManager Quarantine, SignatureStore Signatures) Engine(TeltarenOptions options)
    {
        var signatures = new SignatureStore(options);
        var allow = new AllowList(options);
        var quarantine = new QuarantineManager(options, allow);
        IDetectionEngine[] engines = [new HashSignatureEngine(signatures), new PatternEngine(signatures), new HeuristicEngine()];
        return (new ScanEngine(engines, quarantine, allow, options), quarantine, signatures);
    }

    [Fact]
    public async Task Double_extension_file_is_detected_reported_and_then_quarantined()
    {
        var options = new TeltarenOptions { DataDirectory = Path.Combine(_root, "data") };
        var scanned = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
        var file = Path.Combine(scanned, "fattura.pdf.exe");
        File.WriteAllText(file, "finto programma");
        var (engine, quarantine, _) = Engine(options);

        var report = await engine.ScanAsync(ScanKind.Custom, [new ScanRoot(scanned)], null, CancellationToken.None);

        var detection = Assert.Single(report.Detections);
        Assert.StartsWith("Heur.DoubleExtension", detection.ThreatName);
        Assert.Equal(1, report.FilesScanned);
        // l'euristica dà Suspicious: solo segnalato, finché l'utente non lo mette in quarantena
        Assert.True(File.Exists(file));
        var removal = await quarantine.QuarantineAsync(detection, CancellationToken.None);
        Assert.Equal(RemovalOutcome.Quarantined, removal.Outcome);
        Assert.False(File.Exists(file));
        Assert.Equal(file, Assert.Single(quarantine.List()).OriginalPath);
    }
}
