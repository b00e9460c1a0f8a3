namespace Teltaren.Core.Signatures;

/// <summary>Pattern di una firma tradotto una volta in byte e maschera.</summary>
public sealed class CompiledPattern
{
    private readonly byte[] _bytes;
    private readonly bool[] _any;
    /// <summary>
    /// Index of the first fixed (non-"??") byte, or -1 when every token is a wildcard.
    /// </summary>
    private readonly int _first;

    public CompiledPattern(PatternSignature signature)
    {
        Signature = signature;
        var tokens = Tokens(signature.Pattern);
        if (tokens.Count == 0) throw new FormatException($"Pattern vuoto nella firma {signature.Name}");
        _bytes = new byte[tokens.Count];
        _any = new bool[tokens.Count];
        for (var i = 0; i < tokens.Count; i++)
        {
            // Wildcard slots keep 0 in _bytes; only _any decides them. A non-hex token throws
            // FormatException.
            if (tokens[i] == "??") _any[i] = true;
            else _bytes[i] = Convert.ToByte(tokens[i], 16);
        }
        _first = Array.IndexOf(_any, false);
    }

    public PatternSignature Signature { get; }

    /// <summary>Vero se il pattern compare in un punto qualsiasi dei dati.</summary>
    public bool IsMatch(ReadOnlySpan<byte> data)
    {
        // An all-wildcard pattern matches any data at least as long as itself.
        for (var start = 0; start + _bytes.Length <= data.Length; start++)
        {
            // salto veloce fino al primo byte fisso
            if (_first >= 0)
            {
                // Jumps to the next occurrence of the fixed byte, offset by _first. For "?? 4D
                // 5A", _first is 1, so start lands one byte before each 0x4D.
                var next = data[(start + _first)..].IndexOf(_bytes[_first]);
                if (next < 0) return false;
                start += next;
                if (start + _bytes.Length > data.Length) return false;
            }
            var i = 0;
            while (i < _bytes.Length && (_any[i] || data[start + i] == _bytes[i])) i++;
            if (i == _bytes.Length) return true;
        }
        return false;
    }

    // "4D 5A ?? 00" e "4d5a??00" sono la stessa cosa.
    private static List<string> Tokens(string hex)
    {
        var compact = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (compact.Length % 2 != 0) throw new FormatException($"Pattern esadecimale dispari: {hex}");
        // "4D5A??00" gives the tokens 4D, 5A, ?? and 00.
        return Enumerable.Range(0, compact.Length / 2).Select(i => compact.Substring(i * 2, 2)).ToList();
    }
}
