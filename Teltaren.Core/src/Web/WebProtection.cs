using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Teltaren.Core.Security;

namespace Teltaren.Core.Web;

/// <summary>
/// Protezione web: i siti della lista firmata puntano a 127.0.0.1 nel file hosts, dove un piccolo
/// listener HTTP/HTTPS risponde al loro posto e segnala la visita.
/// </summary>
public sealed class WebProtection : IAsyncDisposable
{
    /// <summary>
    /// Markers around the lines this class owns in the hosts file. WriteHosts replaces only the
    /// text between them.
    /// </summary>
    private const string Begin = "# >>> Teltaren: siti bloccati dalla protezione web", End = "# <<< Teltaren";

    private readonly TeltarenOptions _options;
    private readonly ILogger _log;
    private readonly Lock _gate = new();
    private readonly List<TcpListener> _listeners = [];
    private readonly List<Task> _loops = [];
    /// <summary>
    /// Empty until a verified list is loaded.
    /// </summary>
    private BlockList _list = new("", []);
    private CancellationTokenSource? _cts;

    public WebProtection(TeltarenOptions options, ILogger<WebProtection> log)
    {
        _options = options;
        _log = log;
        // la lista salvata vale dall'avvio, finché il gateway non ne manda una nuova
        try
        {
            // The saved list is verified again with the current key. A failed check throws
            // InvalidDataException, and the empty list stays.
            if (File.Exists(ListPath)) _list = Parse(File.ReadAllBytes(ListPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _log.LogWarning("Lista dei siti bloccati salvata non utilizzabile: {Message}", e.Message);
        }
    }

    /// <summary>Visita a un sito della lista: host, motivo, se arrivata via HTTPS.</summary>
    public event Action<string, BlockReason, bool>? Blocked;

    /// <summary>Numero di siti nella lista.</summary>
    public int Count => _list.Sites.Count;

    /// <summary>Versione della lista (la sua prima riga); vuota se non ce n'è.</summary>
    public string Version => _list.Version;

    private string ListPath => Path.Combine(_options.DataDirectory, "webblock.txt");

    private string HostsPath => _options.HostsFile ?? (OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts")
        : "/etc/hosts");

    /// <summary>
    /// Verifica la firma della lista, la salva nella cartella dati e la applica subito.
    /// Ritorna il numero di siti; firma assente o non valida: <see cref="InvalidDataException"/>.
    /// </summary>
    public int Update(byte[] signedList)
    {
        // Parse throws before anything is written, so an invalid list never replaces the saved
        // one.
        var list = Parse(signedList);
        Directory.CreateDirectory(_options.DataDirectory);
        File.WriteAllBytes(ListPath + ".tmp", signedList);
        File.Move(ListPath + ".tmp", ListPath, overwrite: true);
        // Listeners read _list without the lock, and replacing the reference publishes the new
        // list in one step.
        _list = list;
        Apply();
        return list.Sites.Count;
    }

    /// <summary>
    /// Applica subito <see cref="TeltarenOptions.WebProtection"/>: attiva, righe nel file hosts e
    /// listener avviati; disattiva, righe tolte e listener fermati.
    /// </summary>
    public void Apply()
    {
        lock (_gate)
        {
            var on = _options.WebProtection;
            // When off, an empty set removes Teltaren's block from the hosts file.
            WriteHosts(on ? _list.Sites.Keys : []);
            // Start runs only when no listeners are running, so repeated Apply calls do not bind
            // the ports twice.
            if (!on) Stop();
            else if (_cts is null) Start();
        }
    }

    /// <summary>
    /// Ferma i listener. Le righe del file hosts restano: a servizio fermo i siti della lista restano
    /// irraggiungibili; le toglie solo la disattivazione.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] loops;
        lock (_gate)
        {
            Stop();
            // The loops are copied under the lock and awaited outside it, because a lock cannot be
            // held across await.
            loops = [.. _loops];
            _loops.Clear();
        }
        // Stop has cancelled the token and stopped the listeners, so every accept loop ends.
        await Task.WhenAll(loops);
    }

    private BlockList Parse(byte[] data)
    {
        // ultima riga "signature <base64>": firma di tutti i byte che la precedono
        var at = data.AsSpan().LastIndexOf("\nsignature "u8) + 1;
        // at is just past the '\n', so at + 10 skips "signature " to the base64 text. The signed
        // bytes are data[0..at], including that newline.
        var signature = new byte[128];
        if (at == 0
            || !Convert.TryFromBase64String(Encoding.ASCII.GetString(data.AsSpan(at + 10)).Trim(), signature, out var length)
            || !SignedData.Verify(_options.Cloud.PublicKey, data.AsSpan(0, at), signature.AsSpan(0, length)))
            throw new InvalidDataException("Firma della lista dei siti bloccati assente o non valida");

        // The first line is the version. A following line is kept only if it has exactly two
        // words, a host and a known reason. "bad.example. Phishing" stores bad.example.
        var lines = Encoding.UTF8.GetString(data, 0, at).Split('\n', StringSplitOptions.TrimEntries);
        var sites = new Dictionary<string, BlockReason>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
            if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var host, var reason]
                && Enum.TryParse(reason, out BlockReason why))
                sites[host.TrimEnd('.')] = why;
        return new(lines[0], sites);
    }

    /// <summary>Riscrive il blocco di Teltaren nel file hosts; il resto del file non cambia.</summary>
    private void WriteHosts(ICollection<string> hosts)
    {
        var path = HostsPath;
        try
        {
            // A missing hosts file is treated as empty.
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            var kept = text;
            if (kept.IndexOf(Begin, StringComparison.Ordinal) is var b and >= 0)
            {
                var e = kept.IndexOf(End, b, StringComparison.Ordinal);
                var next = e < 0 ? -1 : kept.IndexOf('\n', e);
                // Removes from the begin marker through the end of the end-marker line. With no
                // end marker, everything to the end of the file goes.
                kept = kept.Remove(b, (next < 0 ? kept.Length : next + 1) - b);
            }
            if (hosts.Count > 0)
            {
                var nl = Environment.NewLine;
                // Adds a line break when the text lacks a final newline, so the begin marker
                // starts its own line.
                kept += (kept.Length > 0 && !kept.EndsWith('\n') ? nl : "") + Begin + nl
                    + string.Concat(hosts.Select(h => $"127.0.0.1 {h}{nl}")) + End + nl;
            }
            // The file is written only when its content changed.
            if (kept != text) File.WriteAllText(path, kept);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Protezione web: file hosts {Path} non aggiornato: {Message}", path, e.Message);
        }
    }

    private void Start()
    {
        _cts = new CancellationTokenSource();
        // A port that cannot be bound is logged and skipped, while the other listener still runs.
        foreach (var (port, https) in new[] { (_options.WebBlockHttpPort, false), (_options.WebBlockHttpsPort, true) })
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                _log.LogWarning("Protezione web: impossibile ascoltare sulla porta {Port}: {Message}", port, e.Message);
                continue;
            }
            _listeners.Add(listener);
            _loops.Add(AcceptAsync(listener, https, _cts.Token));
        }
    }

    private void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _listeners.ForEach(l => l.Stop());
        _listeners.Clear();
    }

    private async Task AcceptAsync(TcpListener listener, bool https, CancellationToken ct)
    {
        try
        {
            // Connections are served without awaiting, so a slow client does not block accepts.
            // ServeAsync catches its own errors.
            while (true)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(ct), https, ct);
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client, bool https, CancellationToken ct)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each connection gets at most 10 seconds and also ends when the service token is
        // cancelled.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // intestazione HTTP fino alla riga vuota, oppure il primo record TLS intero
            var stream = client.GetStream();
            // 16 KiB of TLS plaintext plus the 5-byte record header.
            var buf = new byte[16 * 1024 + 5];
            var n = 0;
            // For HTTPS, reading continues until the first record arrives whole; its length sits
            // in bytes 3 and 4. For HTTP, it continues until the blank line after the headers. A
            // full buffer or a closed connection also stops the loop.
            while (n < buf.Length && !(https
                       ? n >= 5 && n >= 5 + (buf[3] << 8 | buf[4])
                       : buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8) >= 0))
            {
                var read = await stream.ReadAsync(buf.AsMemory(n), timeout.Token);
                if (read == 0) break;
                n += read;
            }

            // The trailing dot is removed to match list keys, which are stored without it.
            var host = (https ? ServerName(buf.AsSpan(0, n)) : HttpHost(buf.AsSpan(0, n)))?.TrimEnd('.');
            if (host is null || !_list.Sites.TryGetValue(host, out var reason)) return;
            Blocked?.Invoke(host, reason, https);
            // For HTTPS, nothing is written back: the visit is reported and the connection closes.
            if (https) return;

            // The host comes from the request, so it is HTML-encoded.
            var page = Encoding.UTF8.GetBytes($"<!DOCTYPE html><meta charset=\"utf-8\"><title>Sito bloccato</title><h1>Teltaren ha " +
                $"bloccato {WebUtility.HtmlEncode(host)}</h1><p>Il sito è nella lista dei siti pericolosi.</p>");
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {page.Length}\r\nConnection: close\r\n\r\n"), timeout.Token);
            await stream.WriteAsync(page, timeout.Token);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
    }

    private static string? HttpHost(ReadOnlySpan<byte> head)
    {
        // Skip(1) skips the request line, and the port is cut off: "Host: bad.example:8080" gives
        // bad.example.
        foreach (var line in Encoding.ASCII.GetString(head).Split("\r\n").Skip(1))
            if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                return line[5..].Trim().Split(':')[0];
        return null;
    }

    /// <summary>Nome del server (estensione SNI) dal ClientHello TLS; null se manca.</summary>
    private static string? ServerName(ReadOnlySpan<byte> b)
    {
        static int U16(ReadOnlySpan<byte> s, int i) => s[i] << 8 | s[i + 1];

        // record (5) + tipo e lunghezza dell'handshake (4) + versione (2) + random (32)
        if (b.Length < 44 || b[0] != 0x16 || b[5] != 1) return null;
        // b[43] is the session id length, and the session id starts at 44.
        var p = 44 + b[43];                            // session id
        if (p + 2 > b.Length) return null;
        p += 2 + U16(b, p);                            // cipher suite
        if (p + 1 > b.Length) return null;
        p += 1 + b[p];                                 // compressione
        if (p + 2 > b.Length) return null;
        // Extensions end at their declared length, capped at the bytes actually read.
        var end = Math.Min(b.Length, p + 2 + U16(b, p));
        for (p += 2; p + 4 <= end; p += 4 + U16(b, p + 2))
        {
            // Only type 0, server_name, is read; each extension is a type (2), a length (2) and a
            // body.
            if (U16(b, p) != 0) continue;
            // server_name: lunghezza della lista (2), tipo (1, 0 = nome host), lunghezza (2), nome
            if (p + 9 > end || b[p + 6] != 0 || p + 9 + U16(b, p + 7) > end) return null;
            return Encoding.ASCII.GetString(b.Slice(p + 9, U16(b, p + 7)));
        }
        return null;
    }

    private sealed record BlockList(string Version, Dictionary<string, BlockReason> Sites);
}
