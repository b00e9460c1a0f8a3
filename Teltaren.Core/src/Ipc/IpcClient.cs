/*
 * Sends one request over a new named-pipe connection and reads back one JSON line, all within a
 * single ten-second deadline. GetAsync wraps SendAsync: a negative outcome becomes
 * InvalidOperationException, and an unreadable result becomes IOException.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Teltaren.Core.Ipc;

/// <summary>Client del pipe: una connessione per comando.</summary>
public sealed class IpcClient
{
    /// <summary>Solo per i test: un pipe diverso da <see cref="IpcPipe.Name"/>.</summary>
    internal string PipeName { get; init; } = IpcPipe.Name;

    public async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken ct = default)
    {
        await using var pipe = new NamedPipeClientStream(
            ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Linked to the caller's token, so either cancellation or the deadline stops connecting,
        // writing and reading alike.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await pipe.ConnectAsync(timeout.Token);
        await IpcPipe.WriteLineAsync(pipe, request, timeout.Token);
        // Null means the service closed before sending anything; ReadLineAsync already throws if
        // it closes mid-line.
        var line = await IpcPipe.ReadLineAsync(pipe, timeout.Token)
            ?? throw new IOException("Il servizio ha chiuso la connessione");
        try
        {
            return JsonSerializer.Deserialize<IpcResponse>(line, IpcPipe.Json)!;
        }
        catch (JsonException e)
        {
            // Malformed JSON surfaces as IOException, so callers treat it like a broken
            // connection.
            throw new IOException("Risposta del servizio non valida: " + e.Message, e);
        }
    }

    /// <summary>Variante per i comandi che restituiscono un valore: un esito negativo diventa
    /// un'eccezione col motivo.</summary>
    public async Task<T> GetAsync<T>(IpcRequest request, CancellationToken ct = default)
    {
        var response = await SendAsync(request, ct);
        if (!response.Ok)
        {
            throw new InvalidOperationException(response.Error);
        }
        try
        {
            return response.As<T>();
        }
        catch (JsonException e)
        {
            throw new IOException("Risposta del servizio non valida: " + e.Message, e);
        }
    }
}
