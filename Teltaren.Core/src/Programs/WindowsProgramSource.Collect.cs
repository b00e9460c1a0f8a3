using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace Teltaren.Core.Programs;

public sealed partial class WindowsProgramSource
{
    /// <summary>
    /// Adds every subkey of the uninstall key <paramref name="path"/> that has a DisplayName as a <see cref="RawProgram"/>.
    /// </summary>
    private static void Collect(RegistryKey hive, string path, string scopeId, string scopeName, List<RawProgram> result)
    {
        // A hive without this uninstall key adds nothing.
        using var uninstall = hive.OpenSubKey(path);
        if (uninstall is null) return;

        foreach (var name in uninstall.GetSubKeyNames())
        {
            try
            {
                using var entry = uninstall.OpenSubKey(name);
                // Subkeys without a non-blank string DisplayName are not listed.
                if (entry?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;

                string? Text(string value) => entry.GetValue(value) as string;
                // InstallDate must be exactly yyyyMMdd. Any other text or a missing value gives
                // null instead of an error.
                DateOnly? installed = DateOnly.TryParseExact(Text("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date : null;

                // Updates and hotfixes hang under their product (ParentKeyName) or say so in ReleaseType.
                var release = Text("ReleaseType") ?? "";
                var isUpdate = !string.IsNullOrEmpty(Text("ParentKeyName"))
                    || release.Contains("Update", StringComparison.OrdinalIgnoreCase)
                    || release.Equals("Hotfix", StringComparison.OrdinalIgnoreCase);

                // The scope prefix keeps the same subkey name under different hives as separate
                // ids. SystemComponent counts only when it holds the integer 1; a string "1" does
                // not.
                result.Add(new RawProgram($@"{scopeId}\{name}", display, Text("Publisher"), Text("DisplayVersion"), scopeName,
                    installed, Text("UninstallString"), entry.GetValue("SystemComponent") is 1, isUpdate));
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                // an entry that cannot be read is skipped; the others still count
            }
        }
    }
}
