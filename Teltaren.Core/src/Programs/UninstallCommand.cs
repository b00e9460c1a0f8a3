using System.Text.RegularExpressions;
using Teltaren.Core.Scanning;

namespace Teltaren.Core.Programs;

/// <summary>Splits a Windows uninstall command line into executable + arguments.</summary>
public static class UninstallCommand
{
    /// <summary>
    /// Returns null for blank input or when no executable can be found; otherwise the arguments may
    /// be an empty string.
    /// </summary>
    public static (string Executable, string Arguments)? Parse(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        // Uninstall strings may contain environment variables.
        var cmd = Environment.ExpandEnvironmentVariables(commandLine.Trim());

        // Locate the executable part of the command line.
        var exe = ScanTargets.ExtractExecutable(cmd);
        if (string.IsNullOrWhiteSpace(exe))
        {
            return null; // nothing executable to launch — refuse rather than guess
        }

        // Everything after the executable: for `"a.exe" /X` the closing quote ends it,
        // otherwise the length of the executable does.
        var rest = cmd[0] == '"' ? cmd[(cmd.IndexOf('"', 1) + 1)..] : cmd[exe.Length..];
        rest = rest.Trim();

        // Matches a full path ending in msiexec.exe as well as the bare "MsiExec" form.
        if (Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || exe.Equals("MsiExec", StringComparison.OrdinalIgnoreCase))
        {
            // Installer reports /I {GUID}; the reliable remove uses /X. msiexec's option
            // parser is case-insensitive, so `/i` arrives here too.
            rest = Regex.Replace(rest, @"(?i)^/I\s*(\{)", "/X$1");
        }

        return (exe, rest);
    }
}
