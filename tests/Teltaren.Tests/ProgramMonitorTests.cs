/*
 * Tests the installed-program monitor against a fake program list, keeping its state in a
 * temporary data folder. The first poll only records a baseline, and later polls report newly
 * installed programs. Programs installed within the bundle window by different publishers are
 * marked as bundled.
 */
using Teltaren.Core;
using Teltaren.Core.Programs;

namespace Teltaren.Tests;

public sealed class ProgramMonitorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class FakeSource : IProgramSource
    {
        public List<RawProgram> Programs { get; } = [];
        /// <summary>
        /// Returns a copy, so changes the test makes after a poll do not alter what the monitor
        /// already read.
        /// </summary>
        public IReadOnlyList<RawProgram> Read() => Programs.ToList();
    }

    /// <summary>
    /// The key serves as both name and id under HKLM, and only the publisher varies.
    /// </summary>
    private static RawProgram Program(string key, string publisher) =>
        new($@"HKLM\{key}", key, publisher, "1.0", "Tutti gli utenti", null, null, false, false);

    private (ProgramMonitor, FakeSource) Monitor()
    {
        var source = new FakeSource();
        return (new ProgramMonitor(source, new TeltarenOptions { DataDirectory = _root }), source);
    }

    [Fact]
    public void Baseline_then_new_programs_are_reported_removed_ones_kept_and_Teltaren_never()
    {
        var (monitor, source) = Monitor();
        var t = DateTimeOffset.UtcNow;
        source.Programs.Add(Program("Old", "Acme"));
        Assert.Empty(monitor.Poll(t));

        source.Programs.Add(Program("New", "Acme"));
        // Teltaren's own uninstall key is never reported as new.
        source.Programs.Add(Program(ProgramMonitor.TeltarenUninstallKey, "Teltaren"));
        var added = Assert.Single(monitor.Poll(t.AddHours(1)));
        Assert.Equal(@"HKLM\New", added.Id);
        Assert.False(added.Bundled);

        // A removed program is not reported by Poll but stays in Recent marked removed. Adding it
        // back reports it again as present.
        source.Programs.RemoveAll(p => p.Name == "New");
        Assert.Empty(monitor.Poll(t.AddHours(2)));
        Assert.True(Assert.Single(monitor.Recent()).Removed);

        source.Programs.Add(Program("New", "Acme"));
        Assert.False(Assert.Single(monitor.Poll(t.AddHours(3))).Removed);
    }

    [Fact]
    public void Only_programs_from_different_publishers_in_the_window_are_bundled()
    {
        var (monitor, source) = Monitor();
        var t = DateTimeOffset.UtcNow;
        monitor.Poll(t);

        source.Programs.Add(Program("Player", "Acme Inc."));
        Assert.Single(monitor.Poll(t.AddHours(1)));
        source.Programs.Add(Program("Toolbar", "Spammy Ltd"));
        // Toolbar appears exactly one bundle window after Player and still counts as installed
        // with it, so the window includes its end.
        var toolbar = Assert.Single(monitor.Poll(t.AddHours(1) + ProgramMonitor.BundleWindow));
        Assert.Equal(["Player"], toolbar.InstalledWith);
        Assert.True(monitor.Recent().Single(p => p.Name == "Player").Bundled);

        // Publisher names differing only in their suffix count as the same publisher, so these two
        // are not bundled.
        source.Programs.Add(Program("Word", "Contoso Corp"));
        source.Programs.Add(Program("Excel", "Contoso, Inc"));
        Assert.All(monitor.Poll(t.AddHours(5)), p => Assert.False(p.Bundled));
    }
}
