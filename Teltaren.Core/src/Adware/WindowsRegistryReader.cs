/*
 * Reads and writes the browser policy values in HKLM and in the per-user hives under HKEY_USERS.
 * Roots are named "HKLM" or "HKU\<SID>", and every method maps them back to the matching .NET
 * registry hive. Domain membership comes from NetGetJoinInformation in netapi32.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace Teltaren.Core.Adware;

/// <summary>Lettura e scrittura dei criteri dei browser nel registro di Windows (HKLM e HKU).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryReader : IRegistryReader, IRegistryWriter
{
    // Stato restituito da NetGetJoinInformation per una macchina in un dominio.
    private const int NetSetupDomainName = 3;

    [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint name, out int status);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    public bool IsDomainJoined
    {
        get
        {
            // If the call fails, the machine counts as not joined, so findings get the higher
            // home-machine severity.
            if (NetGetJoinInformation(null, out var name, out var status) != 0) return false;
            // The name buffer is allocated by the API and must be released with NetApiBufferFree.
            NetApiBufferFree(name);
            return status == NetSetupDomainName;
        }
    }

    // HKLM più lo spazio di ogni utente vero (niente account di sistema né chiavi _Classes).
    public IReadOnlyList<string> Roots()
    {
        var roots = new List<string> { "HKLM" };
        try
        {
            // If HKEY_USERS cannot be listed, only HKLM is returned.
            roots.AddRange(Registry.Users.GetSubKeyNames()
                .Where(s => s.StartsWith("S-1-5-21-", StringComparison.Ordinal) && !s.EndsWith("_Classes", StringComparison.Ordinal))
                .Select(s => $@"HKU\{s}"));
        }
        catch (SecurityException) { }
        return roots;
    }

    public IReadOnlyDictionary<string, string> StringValues(string root, string key)
    {
        try
        {
            using var k = Open(root, key, false);
            // A missing key yields an empty dictionary instead of an error.
            if (k is null) return new Dictionary<string, string>();
            // "as string" drops DWORD, binary and multi-string values. Names are compared
            // case-insensitively.
            return k.GetValueNames()
                .Select(n => (Name: n, Value: k.GetValue(n) as string))
                .Where(x => x.Value is not null)
                .ToDictionary(x => x.Name, x => x.Value!, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return new Dictionary<string, string>();
        }
    }

    public string? ValueKind(string root, string key, string name)
    {
        using var k = Open(root, key, false);
        if (k is null || k.GetValue(name) is null) return null;
        // Any kind other than ExpandString is reported as "String".
        return k.GetValueKind(name) == RegistryValueKind.ExpandString ? "ExpandString" : "String";
    }

    public void DeleteValue(string root, string key, string name)
    {
        using var k = Open(root, key, true);
        // Passing false makes a missing value, or a missing key through "?.", a no-op.
        k?.DeleteValue(name, false);
    }

    public void SetString(string root, string key, string name, string value, string kind)
    {
        // CreateSubKey recreates the key if it was removed since the fix. root[4..] strips the
        // "HKU\" prefix.
        using var k = root == "HKLM"
            ? Registry.LocalMachine.CreateSubKey(key, true)
            : Registry.Users.CreateSubKey($@"{root[4..]}\{key}", true);
        k.SetValue(name, value, kind == "ExpandString" ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    /// <summary>
    /// Returns null when the key does not exist.
    /// </summary>
    private static RegistryKey? Open(string root, string key, bool writable) =>
        root == "HKLM"
            ? Registry.LocalMachine.OpenSubKey(key, writable)
            : Registry.Users.OpenSubKey($@"{root[4..]}\{key}", writable);
}
