/*
 * Tests signature updates and matching. Versioned signature files add hashes and byte patterns,
 * scans detect by both, and the store reloads its state from disk. Wildcard matching and the
 * executable-only flag are also checked on their own.
 */
using System.Security.Cryptography;
using System.Text;
using Teltaren.Core;
using Teltaren.Core.Scanning;
using Teltaren.Core.Signatures;

namespace Teltaren.Tests;

public sealed class SignatureTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as uppercase hex.
    /// </summary>
    internal static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task Incremental_updates_detect_by_hash_and_pattern_and_survive_a_restart()
    {
        var options = new TeltarenOptions { DataDirectory = Path.Combine(_root, "data") };
        var scanned = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
        File.WriteAllText(Path.Combine(scanned, "a.txt"), "campione uno");
        File.WriteAllText(Path.Combine(scanned, "b.txt"), "xx campione DUE xx");
        var (engine, quarantine, signatures) = ScanTests.Engine(options);

        // maiuscole nell'hash: il confronto non ne tiene conto
        signatures.Apply(new SignatureFile(1, [new HashSignature(Sha("campione uno"), "Test.Hash", Severity.Malicious)]));
        signatures.Apply(new SignatureFile(2, Patterns: [new PatternSignature("Test.Pattern", Severity.Malicious, "63 61 6D ?? ?? 6F 6E 65 20 44")]));
        // A second file with the same version 2 is not applied. The reloaded store keeps one hash,
        // and the file is found by the pattern, not as Vecchia.
        signatures.Apply(new SignatureFile(2, [new HashSignature(Sha("xx campione DUE xx"), "Vecchia", Severity.Malicious)]));

        var report = await engine.ScanAsync(ScanKind.Custom, [new ScanRoot(scanned)], null, CancellationToken.None);

        Assert.Equal(["Test.Hash", "Test.Pattern"], report.Detections.Select(d => d.ThreatName).Order());
        // Both detected files end up in quarantine with these options.
        Assert.Equal(2, quarantine.List().Count);
        // A new store over the same data folder reads the saved state, as after a restart.
        var reloaded = new SignatureStore(options).Current;
        Assert.Equal((2L, 1, 1), (reloaded.Version, reloaded.HashCount, reloaded.Patterns.Count));
    }

    [Fact]
    public void Pattern_matches_anywhere_with_wildcards()
    {
        var pattern = new CompiledPattern(new PatternSignature("P", Severity.Malicious, "4D ?? 90"));
        // Matches at offset 2 (4D, any byte 12, then 90), after a false start at offset 1.
        Assert.True(pattern.IsMatch([0x00, 0x4D, 0x4D, 0x12, 0x90]));
        // 4D 12 91 fails on the third byte, and the 4D at offset 3 has too few bytes left after
        // it.
        Assert.False(pattern.IsMatch([0x4D, 0x12, 0x91, 0x4D, 0x12]));
    }

    [Fact]
    public async Task PeOnly_pattern_ignores_files_that_are_not_executables()
    {
        // Quarantine is off, so both files stay in place for ScanFileAsync.
        var options = new TeltarenOptions { DataDirectory = Path.Combine(_root, "data"), AutoQuarantine = false };
        var (engine, _, signatures) = ScanTests.Engine(options);
        signatures.Apply(new SignatureFile(1, Patterns: [new PatternSignature("Test.Pe", Severity.Malicious, "66 69 72 6D 61", PeOnly: true)]));
        var text = Path.Combine(_root, "nota.txt");
        var pe = Path.Combine(_root, "prog.dll");
        File.WriteAllText(text, "firma");
        File.WriteAllText(pe, "MZ firma");

        // The same bytes in a text file are not matched by the executable-only pattern.
        Assert.Null(await engine.ScanFileAsync(text, CancellationToken.None));
        Assert.Equal("Test.Pe", (await engine.ScanFileAsync(pe, CancellationToken.None))?.ThreatName);
    }
}
