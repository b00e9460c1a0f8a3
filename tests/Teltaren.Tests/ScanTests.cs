/*
 * Tests the scan engine built from hash, pattern and heuristic engines. A suspicious
 * double-extension file is only reported until it is quarantined by hand. Cloud verdicts are
 * tested on a full service host with a fake gateway. The Engine helper is shared with the
 * signature tests.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Teltaren.Core;
using Teltaren.Core.Cloud;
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
        // Quarantining by hand moves the file away and records its original path.
        var removal = await quarantine.QuarantineAsync(detection, CancellationToken.None);
        Assert.Equal(RemovalOutcome.Quarantined, removal.Outcome);
        Assert.False(File.Exists(file));
        Assert.Equal(file, Assert.Single(quarantine.List()).OriginalPath);
    }

    [Fact]
    public async Task Cloud_verdict_is_acted_on_and_unknown_script_is_sent_only_when_allowed()
    {
        var scanned = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
        var bad = Path.Combine(scanned, "cattivo.exe");
        File.WriteAllText(bad, "trojan dal cloud");
        File.WriteAllText(Path.Combine(scanned, "ignoto.ps1"), "Write-Host ciao");
        // The gateway compares lowercase hex, while Sha returns uppercase, so the hash is lowered
        // to match.
        var cloud = new FakeCloud(SignatureTests.Sha("trojan dal cloud").ToLowerInvariant());
        using var host = IpcTests.Service(_root, (o, services) =>
        {
            (o.Cloud.Enabled, o.Cloud.BaseUrl) = (true, "http://gateway.test/");
            services.AddSingleton(new HttpClient(cloud));
        });
        var options = host.Services.GetRequiredService<TeltarenOptions>();
        var engine = host.Services.GetRequiredService<ScanEngine>();

        // The first scan acts on the Malicious verdict for cattivo.exe by removing the file. The
        // unknown script is not sent while sample submission is off.
        var report = await engine.ScanAsync(ScanKind.Custom, [new ScanRoot(scanned)], null, CancellationToken.None);

        var detection = Assert.Single(report.Detections);
        Assert.Equal((bad, "Cloud.Test.Trojan", Severity.Malicious), (detection.Path, detection.ThreatName, detection.Severity));
        Assert.False(File.Exists(bad));
        Assert.Empty(cloud.Samples);

        // Turning submission on in the live options affects the next scan. That scan sends only
        // the script, because the malicious file is already gone.
        options.Cloud.SubmitUnknownSamples = true;
        await engine.ScanAsync(ScanKind.Custom, [new ScanRoot(scanned)], null, CancellationToken.None);
        Assert.Equal([SignatureTests.Sha("Write-Host ciao").ToLowerInvariant()], cloud.Samples);
    }

    /// <summary>Il gateway: un solo hash è Malicious, gli altri sconosciuti; tiene gli hash dei campioni ricevuti.</summary>
    private sealed class FakeCloud(string malicious) : HttpMessageHandler
    {
        public readonly List<string> Samples = [];

        /// <summary>
        /// Sample uploads record the first multipart part, which the test compares to the hash.
        /// Lookups answer Malicious for the one configured hash and Unknown for every other.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            object answer;
            if (request.RequestUri!.AbsolutePath.EndsWith("/samples"))
            {
                Samples.Add(await ((MultipartContent)request.Content!).First().ReadAsStringAsync(ct));
                answer = new SubmitResponse("", "ok");
            }
            else
                answer = new LookupResponse((await request.Content!.ReadFromJsonAsync<LookupRequest>(SignatureDatabase.Json, ct))!.Hashes
                    .Select(h => h == malicious ? new LookupResult(h, CloudVerdict.Malicious, "Cloud.Test.Trojan", "test")
                        : new LookupResult(h, CloudVerdict.Unknown, null, null)).ToList());
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer, answer.GetType(), options: SignatureDatabase.Json) };
        }
    }
}
