namespace Teltaren.Core.Programs;

/// <summary>Where the installed-programs list is read from.</summary>
public interface IProgramSource
{
    /// <summary>
    /// ProgramMonitor.Poll itself drops system components, updates, blank names and repeated ids,
    /// so the list can be returned as read.
    /// </summary>
    IReadOnlyList<RawProgram> Read();
}
