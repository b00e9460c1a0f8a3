using System.Text.Json;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Programs;

/// <summary>
/// Watches the OS uninstall list and reports <em>new</em> programs.
/// </summary>
/// <remarks>
/// <para>
/// State is persisted, so programs already known survive a service restart.
/// </para>
/// <para>
/// The first poll only establishes the baseline (what was already installed) and reports nothing.
/// </para>
/// </remarks>
public sealed class ProgramMonitor
{
    /// <summary>Window in which additional programs are attributed to a bundle.</summary>
    public static readonly TimeSpan BundleWindow = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Recent entries older than 30 days by FirstSeen are dropped. Their ids stay in Known, so a
    /// program that is still installed is not reported again.
    /// </summary>
    private static readonly TimeSpan KeepRecent = TimeSpan.FromDays(30);

    private readonly IProgramSource source;
    private readonly TeltarenOptions options;

    public ProgramMonitor(IProgramSource source, TeltarenOptions options)
    {
        this.source = source;
        this.options = options;
    }

    /// <summary>Registry key name of the Teltaren uninstall entry.</summary>
    public const string TeltarenUninstallKey = "{6E1B3B7C-5A2D-4C59-9C0B-5B8F2F8B2D11}_is1";

    private string StatePath => Path.Combine(options.DataDirectory, "programs.json");

    /// <summary>Recently detected programs, newest first.</summary>
    public IReadOnlyList<InstalledProgram> Recent()
        => Load().Recent
                 .Where(p => !IsTeltaren(p.Id, p.Name))
                 .OrderByDescending(p => p.FirstSeen)
                 .ToList();

    /// <summary>
    /// Teltaren's own uninstall key must never raise a popup on the machine it is
    /// protecting — not on its own install, and not on a reinstall over an older build
    /// (whose key is gone but whose recent-activity entry lingers for a while).
    /// </summary>
    internal static bool IsTeltaren(string id, string name)
        => id.EndsWith(TeltarenUninstallKey, StringComparison.OrdinalIgnoreCase)
           || name == "Teltaren Antimalware";

    /// <summary>One poll. Returns the programs detected as new in this cycle.</summary>
    public IReadOnlyList<InstalledProgram> Poll(DateTimeOffset now)
    {
        var state = Load();
        // When an id appears more than once, the first entry read is kept. Teltaren is filtered
        // here so that it never enters Known.
        var current = source.Read()
                            .Where(p => !p.SystemComponent && !p.IsUpdate && !string.IsNullOrWhiteSpace(p.Name))
                            .Where(p => !IsTeltaren(p.Id, p.Name))
                            .GroupBy(p => p.Id)
                            .Select(g => g.First())
                            .ToDictionary(p => p.Id);

        // Load returns an empty State when the file is missing, unreadable or corrupt. The next
        // poll then rebuilds the baseline silently instead of reporting every installed program.
        if (!state.Baseline)
        {
            state.Baseline = true;
            state.Known = new HashSet<string>(current.Keys);
            Save(state);
            return Array.Empty<InstalledProgram>();
        }

        // FirstSeen is the time of the poll, not the InstallDate in the registry. The bundle
        // window is measured between polls.
        var added = current.Values
                           .Where(p => !state.Known.Contains(p.Id))
                           .Select(p => new InstalledProgram(p.Id, p.Name.Trim(), p.Publisher?.Trim(), p.Version,
                                                             p.Scope, now, p.UninstallCommand, false, Array.Empty<string>()))
                           .ToList();

        // Anything that left the list while Teltaren was watching was uninstalled (or is being
        // reinstalled): the recent list must never advertise a program as still installed.
        var gone = state.Known.Where(id => !current.ContainsKey(id)).ToList();
        foreach (var id in gone)
        {
            // Dropping an id from Known means a later reinstall under the same id is reported as
            // new again.
            state.Known.Remove(id);
        }
        state.Recent = state.Recent
                             .Select(r => gone.Contains(r.Id) ? r with { Removed = true } : r)
                             .ToList();

        foreach (var a in added)
        {
            state.Known.Add(a.Id);
        }
        state.Recent.AddRange(added);
        // Bundles are recomputed over the whole list, so an older entry can become Bundled when a
        // later program arrives. Age pruning runs after marking.
        state.Recent = MarkBundles(state.Recent)
                             .Where(r => now - r.FirstSeen < KeepRecent)
                             .ToList();
        Save(state);

        // Return the added items as carried in the recent list (now with Bundled/InstalledWith set).
        var addedIds = added.Select(a => a.Id).ToHashSet();
        // Removed is filtered out because an older entry with the same id may still be in Recent,
        // marked Removed when it was uninstalled.
        return state.Recent.Where(r => addedIds.Contains(r.Id) && !r.Removed).ToList();
    }

    /// <remarks>
    /// A program is bundled when another program from a different vendor was first seen
    /// within <see cref="BundleWindow"/> of it, either side.
    /// </remarks>
    internal static List<InstalledProgram> MarkBundles(List<InstalledProgram> list)
        => list.Select(p =>
        {
            // The window applies in both directions, and removed entries still count. Example: A
            // at 10:00 and B from another vendor at 10:02 are bundled with each other. C at 10:04
            // is bundled with B but not with A. A blank publisher never matches, so such a program
            // always counts as another vendor.
            var with = list.Where(o => o.Id != p.Id
                                       && !SamePublisher(o, p)
                                       && (o.FirstSeen - p.FirstSeen).Duration() <= BundleWindow)
                           .Select(o => o.Name)
                           .Distinct()
                           .OrderBy(n => n)
                           .ToList();
            return p with { Bundled = with.Count > 0, InstalledWith = with };
        }).ToList();

    /// <summary>Same vendor — suite members aren't bundlers.</summary>
    private static bool SamePublisher(InstalledProgram a, InstalledProgram b)
        => !string.IsNullOrWhiteSpace(a.Publisher)
           && string.Equals(Norm(a.Publisher), Norm(b.Publisher), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first word of the publisher is compared. "Microsoft Corporation" and "Microsoft
    /// Corp." both become "Microsoft".
    /// </summary>
    private static string Norm(string? p)
        => (p ?? "").Split([' ', ',', '.'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    private State Load()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), SignatureDatabase.Json) ?? new State()
                : new State();
        }
        catch (IOException) { return new State(); }
        catch (JsonException) { return new State(); }
    }

    private void Save(State s)
    {
        Directory.CreateDirectory(options.DataDirectory);
        // Write to .tmp and then move, so a crash mid-write leaves the previous state file intact.
        File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(s, SignatureDatabase.Json));
        File.Move(StatePath + ".tmp", StatePath, true);
    }

    private sealed class State
    {
        /// <summary>
        /// Baseline stays false until the first successful poll has stored Known.
        /// </summary>
        public bool Baseline { get; set; }
        public HashSet<string> Known { get; set; } = [];
        public List<InstalledProgram> Recent { get; set; } = [];
    }
}
