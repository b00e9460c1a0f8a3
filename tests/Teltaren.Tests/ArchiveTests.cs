/*
 * Scans folders of generated archives with the real scan engine. One hash signature matches the
 * bytes of Malware. A script whose name has a double extension triggers the heuristic. The tests
 * check entry paths inside nested archives, that only a malicious container is quarantined, and
 * that limits on entry size, entry count and depth drop detections.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using Teltaren.Core;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Scanning;
using Teltaren.Core.Signatures;

namespace Teltaren.Tests;

public sealed class ArchiveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;
    private static readonly byte[] Script = "WScript.Echo('ciao');"u8.ToArray(), Malware = "finto malware"u8.ToArray();

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after disposal. Disposing the archive at the end of
    /// the using writes its central directory, so ToArray must come after.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Each call writes its files into a new random folder but shares one data folder under _root.
    /// It returns the report, the quarantine and that folder.
    /// </summary>
    private async Task<(ScanReport, QuarantineManager, string)> ScanAsync(
        TeltarenOptions options, params (string Name, byte[] Data)[] files)
    {
        options.DataDirectory = Path.Combine(_root, "data");
        var dir = Directory.CreateDirectory(Path.Combine(_root, Path.GetRandomFileName())).FullName;
        foreach (var (name, data) in files) File.WriteAllBytes(Path.Combine(dir, name), data);
        var (engine, quarantine, signatures) = ScanTests.Engine(options);
        signatures.Apply(new SignatureFile(1, [new HashSignature(Convert.ToHexStringLower(SHA256.HashData(Malware)), "Test.Malware", Severity.Malicious)]));
        return (await engine.ScanAsync(ScanKind.Custom, [new ScanRoot(dir)], null, CancellationToken.None), quarantine, dir);
    }

    [Fact]
    public async Task Zip_entries_are_detected_by_name_and_a_malicious_container_is_quarantined()
    {
        var (report, quarantine, dir) = await ScanAsync(new TeltarenOptions(),
            ("posta.zip", Zip(("leggimi.txt", "ciao"u8.ToArray()), ("fattura.pdf.js", Script))),
            ("virus.zip", Zip(("fattura.pdf.js", Script), ("docs/setup.exe", Malware))));

        // posta.zip only matches the heuristic, so it stays on disk. virus.zip holds a hash match,
        // so the whole container is quarantined, and its threat name gains the entry path.
        var heur = Assert.Single(report.Detections, d => d.Path.EndsWith("posta.zip"));
        Assert.StartsWith("Heur.DoubleExtension", heur.ThreatName);
        Assert.Equal("fattura.pdf.js", heur.ArchiveEntry);
        Assert.True(File.Exists(heur.Path));   // Suspicious: solo segnalato
        var item = Assert.Single(quarantine.List());
        Assert.Equal(Path.Combine(dir, "virus.zip"), item.OriginalPath);
        Assert.Equal("Test.Malware (in docs/setup.exe)", item.ThreatName);
        Assert.False(File.Exists(item.OriginalPath));
    }

    /// <summary>
    /// Each archive goes past one bound. The script entry in grande.zip is 21 + 200 = 221 bytes,
    /// over 200. tante.zip has three entries, over 2. esterno.zip nests a zip at depth 2, over 1.
    /// </summary>
    [Fact]
    public async Task Entries_past_the_bounds_are_skipped()
    {
        (string, byte[])[] files =
        [
            ("grande.zip", Zip(("fattura.pdf.js", [.. Script, .. new byte[200]]))),
            ("tante.zip", Zip(("a.txt", [1]), ("b.txt", [2]), ("fattura.pdf.js", Script))),
            ("esterno.zip", Zip(("interno.zip", Zip(("fattura.pdf.js", Script))))),
        ];
        var free = await ScanAsync(new TeltarenOptions(), files);
        // Without limits each archive gives one detection, three in all.
        Assert.Equal(3, free.Item1.Detections.Count);
        Assert.Contains(free.Item1.Detections, d => d.ArchiveEntry == "interno.zip/fattura.pdf.js");

        var bounded = await ScanAsync(
            new TeltarenOptions { MaxArchiveEntrySizeBytes = 200, MaxArchiveEntries = 2, MaxArchiveDepth = 1 }, files);
        Assert.Empty(bounded.Item1.Detections);
    }

    [Fact]
    public async Task Zip_inside_a_tar_gz_is_found()
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, leaveOpen: true))
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "interno.zip")
                { DataStream = new MemoryStream(Zip(("fattura.pdf.js", Script))) });
        var gz = new MemoryStream();
        // Disposing the GZipStream flushes the compressed data; leaveOpen keeps gz readable for
        // ToArray.
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, true)) z.Write(tar.ToArray());

        var (report, _, _) = await ScanAsync(new TeltarenOptions(), ("pacco.tar.gz", gz.ToArray()));

        // The outer name loses its .gz, and nested entry names are joined with '/'.
        Assert.Equal("pacco.tar/interno.zip/fattura.pdf.js", Assert.Single(report.Detections).ArchiveEntry);
    }
}
