/*
 * Runs the adware remediator on a fake registry that holds a Chrome search-provider policy. The
 * policy must be found with its location, severity and name, removed by Fix with one record kept,
 * and put back by Undo with the same value and kind, after which the record list is empty.
 */
using Teltaren.Core;
using Teltaren.Core.Adware;

namespace Teltaren.Tests;

public sealed class AdwareTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Search_policy_is_found_removed_with_its_record_and_put_back_with_its_kind()
    {
        const string Value = @"HKLM\Software\Policies\Google\Chrome\DefaultSearchProviderSearchURL";
        // The same fake is passed as both registry arguments, so a removal and a restore act on
        // the one dictionary.
        var registry = new BrowserNotificationTests.FakeRegistry();
        registry.Values[Value] = ("https://cerca.example/?q={searchTerms}", "ExpandString");
        var remediator = new AdwareRemediator(registry, registry, new TeltarenOptions { DataDirectory = _root });

        var finding = Assert.Single(remediator.Scan());
        Assert.Equal((Value, Severity.Medium, "Adware.BrowserPolicy"), (finding.Location, finding.Severity, finding.ThreatName));

        var fix = Assert.Single(remediator.Fix([finding.Id]));
        Assert.Empty(registry.Values);
        Assert.Equal(fix.Id, Assert.Single(remediator.List()).Id);

        remediator.Undo(fix.Id);
        Assert.Equal(("https://cerca.example/?q={searchTerms}", "ExpandString"), registry.Values[Value]);
        Assert.Empty(remediator.List());
    }
}
