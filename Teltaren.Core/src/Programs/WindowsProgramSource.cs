using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace Teltaren.Core.Programs;

/// <summary>
/// Reads the three source paths Windows uses for "Programs and Features".
/// </summary>
/// <remarks>
/// All three must be read: a per-user installer writes only to the user's own hive,
/// so HKLM alone would miss it.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsProgramSource : IProgramSource
{
    /// <summary>
    /// The same relative path is read under HKLM and under each user hive.
    /// </summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<RawProgram> Read()
    {
        var result = new List<RawProgram>();
        // Collection order is the order of the returned list: machine-wide 64-bit, then 32-bit,
        // then per-user hives. Failures while reading HKLM are not caught here.
        Collect(Registry.LocalMachine, Uninstall, "HKLM", "Tutti gli utenti", result);
        Collect(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "HKLM32", "Tutti gli utenti", result);

        // HKU branches of interactive user accounts (S-1-5-21-…).
        try
        {
            // Well-known service SIDs such as S-1-5-18 lack this prefix and are skipped, as are
            // the "_Classes" companion hives.
            foreach (var sid in Registry.Users.GetSubKeyNames().Where(s => s.StartsWith("S-1-5-21-") && !s.EndsWith("_Classes")))
            {
                using var user = Registry.Users.OpenSubKey(sid);
                // Null when the hive is no longer present, for example if it was unloaded after
                // enumeration.
                if (user is not null)
                {
                    Collect(user, Uninstall, $"HKU\\{sid}", UserName(sid), result);
                }
            }
        }
        catch (SecurityException)
        {
            // enumeration not permitted in this context — keep what was collected so far
        }

        return result;
    }

    private static string UserName(string sid)
    {
        try
        {
            return new System.Security.Principal.SecurityIdentifier(sid)
                .Translate(typeof(System.Security.Principal.NTAccount)).Value.Split('\\')[^1];
        }
        catch (Exception ex) when (ex is System.Security.Principal.IdentityNotMappedException or SystemException)
        {
            return sid;
        }
    }
}
