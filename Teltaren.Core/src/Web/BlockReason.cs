namespace Teltaren.Core.Web;

/// <summary>Motivo per cui un sito è nella lista dei siti bloccati.</summary>
public enum BlockReason
{
    /// <summary>Sito che ruba credenziali o dati.</summary>
    Phishing,

    /// <summary>Sito che distribuisce malware.</summary>
    Malware,

    /// <summary>Sito di prova della protezione web.</summary>
    Test,
}
