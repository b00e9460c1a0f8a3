using Microsoft.Win32;

namespace Teltaren.Core.Programs;

// PLACEHOLDER: filled under issue "Installed programs".
public sealed partial class WindowsProgramSource
{
    private static void Collect(RegistryKey hive, string path, string scopeId, string scopeName, List<RawProgram> result) =>
        throw new NotImplementedException();
}
