namespace Teltaren.Core.Adware;

/// <summary>Lettura dei criteri dei browser nel registro (radici HKLM e HKU\&lt;sid&gt;).</summary>
public interface IRegistryReader
{
    /// <summary>
    /// True lowers the policy findings of BrowserPolicyScanner to Low.
    /// </summary>
    bool IsDomainJoined { get; }

    IReadOnlyList<string> Roots();

    /// <summary>
    /// Callers iterate the result directly, so a missing key should give an empty dictionary, not
    /// null.
    /// </summary>
    IReadOnlyDictionary<string, string> StringValues(string root, string key);
}

/// <summary>Scrittura dei criteri: quello che serve a togliere un valore e a rimetterlo.</summary>
public interface IRegistryWriter
{
    /// <summary>"String" o "ExpandString"; null se il valore non c'è.</summary>
    string? ValueKind(string root, string key, string name);

    void DeleteValue(string root, string key, string name);

    void SetString(string root, string key, string name, string value, string kind);
}
