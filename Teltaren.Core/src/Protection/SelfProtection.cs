using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace Teltaren.Core.Protection;

/// <summary>
/// Protects the Teltaren process from being terminated, debugged or tampered with by other
/// <b>non-privileged</b> processes (malware running as the interactive user).
/// </summary>
[SupportedOSPlatform("windows")]
public static class SelfProtection
{
    private const int DaclSecurityInformation = 0x00000004;
    /// <summary>
    /// unchecked because 0x80000000 exceeds int.MaxValue. Combined with the DACL flag, it stops
    /// inheritable ACEs from being merged back in.
    /// </summary>
    private const int ProtectedDaclSecurityInformation = unchecked((int)0x80000000);

    /// <summary>
    /// The SDDL applied to the current process:
    /// <list type="bullet">
    /// <item><description><c>P</c> – protected: inheritable ACEs coming from the parent are NOT added.</description></item>
    /// <item><description><c>SY</c> – SYSTEM: full control.</description></item>
    /// <item><description><c>BA</c> – Administrators: <c>SYNCHRONIZE</c> plus <c>PROCESS_QUERY_LIMITED_INFORMATION</c>.</description></item>
    /// <item><description><c>OW</c> – owner rights: <c>PROCESS_QUERY_LIMITED_INFORMATION</c> only — notably
    /// <b>not</b> <c>PROCESS_TERMINATE</c>, <c>PROCESS_VM_READ</c> or <c>PROCESS_DUP_HANDLE</c>.</description></item>
    /// </list>
    /// </summary>
    internal const string ProcessSddl = "D:P(A;;0x1F0FFF;;;SY)(A;;0x101000;;;BA)(A;;0x1000;;;OW)";

    /// <summary>
    /// Returns a pseudo-handle for the current process that needs no closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetKernelObjectSecurity(
        nint handle,
        int securityInformation,
        byte[] descriptor,
        int length,
        out int needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(
        nint handle,
        int securityInformation,
        byte[] securityDescriptor);

    /// <summary>
    /// Hardens the current process.
    /// </summary>
    /// <exception cref="Win32Exception">The DACL could not be applied.</exception>
    public static void HardenCurrentProcess()
        => HardenProcess(GetCurrentProcess());

    /// <summary>
    /// Hardens any process the caller can open with <c>WRITE_DAC</c>.
    /// </summary>
    public static void HardenProcess(nint processHandle)
    {
        // The SDDL is converted to self-relative binary form, which the native call expects. The
        // buffer is sized exactly to BinaryLength.
        var raw = new RawSecurityDescriptor(ProcessSddl);
        var bytes = new byte[raw.BinaryLength];
        raw.GetBinaryForm(bytes, 0);

        var info = DaclSecurityInformation | ProtectedDaclSecurityInformation;
        // The new DACL replaces the existing one entirely. SetLastError on the import keeps
        // GetLastWin32Error tied to this call.
        if (!SetKernelObjectSecurity(processHandle, info, bytes))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Reads the current DACL of a process as SDDL.
    /// </summary>
    public static string ReadProcessDacl(nint processHandle)
    {
        // This first call, with a null buffer and zero length, only reports the required size. Its
        // failure is expected, so the result is discarded.
        _ = GetKernelObjectSecurity(processHandle, DaclSecurityInformation, null, 0, out var needed);
        var bytes = new byte[needed];
        if (!GetKernelObjectSecurity(processHandle, DaclSecurityInformation, bytes, needed, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Only the access section is rendered, matching the DACL-only request above.
        return new RawSecurityDescriptor(bytes, 0).GetSddlForm(AccessControlSections.Access);
    }
}
