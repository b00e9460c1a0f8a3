using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Teltaren.Core.Scanning;

/// <summary>A root to walk, with an optional depth cap (null = unlimited).</summary>
public sealed record ScanRoot(string Path, int? MaxDepth = null);

/// <summary>
/// Builds the roots for quick and full scans. Process images and autorun binaries are single file
/// paths and get depth 0.
/// </summary>
public static class ScanTargets
{
    /// <summary>
    /// Quick scan: running processes, every binary referenced by the Run/RunOnce
    /// registry keys, and the folders where startup items, downloads and
    /// temporary files land. Malware's favourite targets.
    /// </summary>
    public static IEnumerable<ScanRoot> Quick()
    {
        foreach (string image in RunningProcessImages())
            yield return new ScanRoot(image, 0);

        // Registry autoruns exist only on Windows, and AutorunRegistryTargets is marked
        // Windows-only.
        if (OperatingSystem.IsWindows())
            foreach (string binary in AutorunRegistryTargets())
                yield return new ScanRoot(binary, 0);

        // Order matters here. The dedupe below keeps the first entry for each path, so that
        // entry's depth is the one scanned. GetFolderPath returns an empty string for a folder
        // that does not exist, and those entries are filtered out below.
        List<(string path, int depth)> roots =
        [
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), 2),
            (Path.GetTempPath(), 3),
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 2),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 1)
        ];
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Without this check, an empty profile path would combine to the relative path
        // "Downloads".
        if (home.Length > 0)
            roots.Add((Path.Combine(home, "Downloads"), 3));

        if (OperatingSystem.IsWindows())
        {
            // SpecialFolder values on Windows resolve to the running user only —
            // enumerate every profile under C:\Users too, or a drive scanned from
            // an elevated account skips the places malware actually lands: the
            // interactive user's Downloads, AppData and Startup folder.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            roots.Add((Path.Combine(windows, "Temp"), 2));
            // Per-profile paths can repeat the running user's own folders added above. The dedupe
            // drops those repeats.
            foreach (string profile in UserProfiles())
            {
                roots.Add((Path.Combine(profile, "Downloads"), 3));
                roots.Add((Path.Combine(profile, "Desktop"), 2));
                roots.Add((Path.Combine(profile, "AppData", "Local", "Temp"), 3));
                roots.Add((Path.Combine(profile, "AppData", "Roaming"), 2));
                roots.Add((Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"), 2));
            }
        }

        // Windows folders are case-insensitive: C:/Windows/Temp and C:/WINDOWS/TEMP are the same
        // root, and scheduling both scans it twice. Dedupe on the full path, case-folded and
        // without a trailing separator (the runtime's temp path carries one, the profile's does not).
        foreach ((string path, int depth) r in roots
            .Where(r => r.path.Length > 0)
            .DistinctBy(r => Path.TrimEndingDirectorySeparator(r.path).ToLowerInvariant()))
            yield return new ScanRoot(r.path, r.depth);
    }

    /// <summary>Full scan: processes, then every fixed drive in full.</summary>
    public static IEnumerable<ScanRoot> Full()
    {
        // A full scan has no depth cap: MaxDepth stays null.
        foreach (string image in RunningProcessImages())
            yield return new ScanRoot(image, 0);
        // Removable, network and optical drives are skipped, and so are fixed drives that are not
        // ready.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
            if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                yield return new ScanRoot(drive.RootDirectory.FullName);
    }

    /// <summary>
    /// The on-disk image of every running process — the code actually executing, whatever
    /// its file name says. Processes we cannot introspect (insufficient rights, already
    /// exited) are skipped silently.
    /// </summary>
    public static IEnumerable<string> RunningProcessImages()
    {
        // Case-insensitive, so several instances of one program yield its path once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (Process process in Process.GetProcesses())
        {
            string? fileName = null;
            // MainModule throws for protected or exited processes. Every Process is disposed,
            // whether or not the read succeeded.
            try { fileName = process.MainModule?.FileName; }
            catch { /* access denied — skip */ }
            finally { process.Dispose(); }

            // yield is outside the try/catch above on purpose: `yield return` is not
            // allowed inside a try block that has a catch clause. The read is the only
            // thing that can fail — the yield itself is safe to run anywhere.
            if (fileName is not null && seen.Add(fileName))
                yield return fileName;
        }
    }

    /// <summary>Real user profile folders, skipping the shared ones real users never log into.</summary>
    [SupportedOSPlatform("windows")]
    public static IEnumerable<string> UserProfiles()
    {
        // The Users folder sits on the system drive. C:\ is used only when no root can be taken
        // from the system directory.
        string usersDir = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Users");
        if (!Directory.Exists(usersDir)) return [];
        try
        {
            // ToList runs inside the try. A lazy sequence would throw the access error later, in
            // the caller's loop, outside this catch.
            return Directory.EnumerateDirectories(usersDir)
                .Where(d => !Path.GetFileName(d).Equals("Default", StringComparison.OrdinalIgnoreCase)
                         && !Path.GetFileName(d).Equals("All Users", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Every executable referenced by Run/RunOnce autorun keys, in HKLM and in every
    /// loaded user hive (under HKU). HKCU alone only covers the account running the
    /// scan — under an elevated admin token that is rarely the interactive user, so
    /// enumerate the SID hives too or the Run entry that makes a worm
    /// survive a reboot is missed entirely.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IEnumerable<string> AutorunRegistryTargets()
    {
        // The two static roots must stay first. The disposal at the end skips exactly two entries,
        // so these are never disposed.
        List<RegistryKey> hives = [Registry.LocalMachine, Registry.CurrentUser];
        try // HKU may not be enumerable from every token; LocalMachine + CurrentUser carry the rest
        {
            foreach (string sid in Registry.Users.GetSubKeyNames())
            {
                // *_Classes subkeys are COM class registrations for that hive, not
                // shell autoruns — opening them just adds noise and slows the walk.
                if (sid.EndsWith("_Classes", StringComparison.Ordinal)) continue;
                RegistryKey? hive = Registry.Users.OpenSubKey(sid);
                if (hive is not null) hives.Add(hive);
            }
        }
        catch (System.Security.SecurityException) { /* best effort */ }

        // A malware sample enlisted everywhere creates the same entry under HKLM/HKCU/every
        // SID — without a seen-set the same binary is reported N times.
        // Dedupe on the executable path, case-folded: C:/x.exe and C:/X.EXE are one binary on Windows.
        HashSet<string> executables = new(StringComparer.OrdinalIgnoreCase);
        foreach (RegistryKey hive in hives)
        foreach (string runKey in RunKeys)
        {
            try
            {
                using RegistryKey? key = hive.OpenSubKey(runKey);
                if (key is null) continue;
                // Only string values are treated as command lines; values of other types are
                // skipped.
                foreach (string valueName in key.GetValueNames())
                    if (key.GetValue(valueName) is string commandLine)
                    {
                        string? exe = ExtractExecutable(commandLine);
                        // Entries whose executable is not on disk are dropped, so the set holds
                        // only files that can be scanned.
                        if (exe is not null && File.Exists(exe))
                            executables.Add(exe);
                    }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException or IOException)
            {
                // one locked, denied or vanished autorun container must not strip
                // the rest of the targets from a quick scan
            }
        }
        foreach (RegistryKey hive in hives.Skip(2)) hive.Dispose();   // the HKU hives opened above
        return executables;
    }

    /// <summary>
    /// Returns the program part of a Run command line, or null. For example, "\"C:\Program
    /// Files\a.exe\" /min" gives C:\Program Files\a.exe, "C:\Tools\b.exe -x" gives C:\Tools\b.exe,
    /// and "app /silent" gives app.
    /// </summary>
    public static string? ExtractExecutable(string commandLine)
    {
        // Variables such as %ProgramFiles% are expanded before parsing.
        string text = Environment.ExpandEnvironmentVariables(commandLine.Trim());
        if (text.Length == 0) return null;
        if (text[0] == '"')
        {
            int end = text.IndexOf('"', 1);
            // A missing closing quote, or an empty pair "", gives null.
            return end > 1 ? text.Substring(1, end - 1) : null;
        }
        // Unquoted paths can contain spaces, so a known extension followed by a space marks the
        // end of the name. Extensions are tried in this order, and the first one found wins.
        foreach (string ext in new[] { ".exe", ".com", ".bat", ".cmd", ".scr", ".vbs", ".js", ".ps1" })
        {
            int idx = text.IndexOf(ext + " ", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) return text.Substring(0, idx + ext.Length);
            if (text.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return text;
        }
        // With no known extension, the first space ends the name. With no space, the whole text is
        // returned.
        int space = text.IndexOf(' ');
        return space > 0 ? text.Substring(0, space) : text;
    }

    /// <summary>
    /// The WOW6432Node keys hold the 32-bit registry view's Run entries on 64-bit Windows.
    /// </summary>
    private static readonly string[] RunKeys =
    [
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
    ];
}
