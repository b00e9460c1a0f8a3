using System.IO.Pipes;
using System.Text.Json;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Ipc;

/// <summary>Framing del canale: un messaggio JSON per riga, terminata da <c>\n</c>.</summary>
public static class IpcPipe
{
    /// <summary>Nome del pipe. Vale per entrambi i sensi, quindi cambiarlo rompe ogni installazione
    /// in giro: i client precedenti resterebbero a parlare col nulla.</summary>
    public const string Name = "Teltaren.Service.v1";

    /// <summary>
    /// Indentation would put newlines inside a message and break the one-line framing. Compact JSON
    /// escapes newlines inside strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(SignatureDatabase.Json) { WriteIndented = false };

    /// <summary>Legge fino al confine di riga, <c>null</c> se la controparte ha chiuso.</summary>
    public static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var buf = new List<byte>(256);
        // Reading one byte at a time consumes nothing past the newline, so the next message stays
        // in the stream.
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, ct) == 0)
            {
                // End of stream with bytes already buffered is a truncated message, not a clean
                // close.
                if (buf.Count != 0)
                {
                    throw new IOException("Il servizio ha chiuso la connessione prima di finire la risposta");
                }
                return null;
            }
            if (one[0] == '\n')
            {
                // A 0x0A byte never occurs inside a multi-byte UTF-8 sequence, so splitting on
                // bytes before decoding is sound.
                return System.Text.Encoding.UTF8.GetString(buf.ToArray());
            }
            buf.Add(one[0]);
            // Un megabyte basta per i messaggi più lunghi e impedisce a un peer rotto di saturare la RAM.
            if (buf.Count > 1 << 20)
            {
                throw new InvalidDataException("Messaggio IPC troppo lungo");
            }
        }
    }

    public static async Task WriteLineAsync<T>(Stream s, T value, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        await s.WriteAsync(bytes, ct);
        await s.WriteAsync("\n"u8.ToArray(), ct);
        await s.FlushAsync(ct);
    }
}
