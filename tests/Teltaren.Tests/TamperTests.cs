/*
 * Tests the watchdog helpers: fingerprinting a folder to list changed program files, and a
 * maintenance file that counts only until its timeout.
 */
using Teltaren.Core;
using Teltaren.Core.Protection;

namespace Teltaren.Tests;

public sealed class TamperTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Changes_names_added_removed_and_modified_files()
    {
        File.WriteAllText(Path.Combine(_root, "a.dll"), "a");
        File.WriteAllText(Path.Combine(_root, "b.exe"), "b");
        File.WriteAllText(Path.Combine(_root, "note.txt"), "non conta");
        var baseline = Watchdog.Fingerprint(_root);

        File.WriteAllText(Path.Combine(_root, "a.dll"), "modificata");
        File.Delete(Path.Combine(_root, "b.exe"));
        File.WriteAllText(Path.Combine(_root, "c.dll"), "nuova");
        File.WriteAllText(Path.Combine(_root, "note.txt"), "cambiata");

        // Modified, removed and added files are each listed by name in order, while the changed
        // .txt file is not. A fingerprint compared with itself gives nothing.
        Assert.Equal(["a.dll", "b.exe", "c.dll"], Watchdog.Changes(baseline, Watchdog.Fingerprint(_root)));
        Assert.Empty(Watchdog.Changes(baseline, baseline));
    }

    [Fact]
    public void Maintenance_lock_holds_only_until_its_timeout()
    {
        var options = new TeltarenOptions { DataDirectory = _root };
        var now = DateTime.UtcNow;
        Assert.False(Watchdog.InMaintenance(options, now));
        File.WriteAllText(Watchdog.MaintenanceFile(options), "aggiornamento");
        Assert.True(Watchdog.InMaintenance(options, now));
        // One minute past the timeout, the same maintenance file no longer counts.
        Assert.False(Watchdog.InMaintenance(options, now + Watchdog.MaintenanceTimeout + TimeSpan.FromMinutes(1)));
    }
}
