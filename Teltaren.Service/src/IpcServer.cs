using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Teltaren.Core.Ipc;

namespace Teltaren.Service;

/// <summary>
/// Il pipe dell'interfaccia: una richiesta per connessione, una riga JSON per senso, più client
/// serviti insieme.
/// </summary>
public sealed class IpcServer(ServiceCommands commands, ILogger<IpcServer> log) : BackgroundService
{
    /// <summary>Solo per i test: un pipe diverso da <see cref="IpcPipe.Name"/>.</summary>
    internal string PipeName { get; set; } = IpcPipe.Name;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One instance is always listening. Each connected instance belongs to its ServeAsync task
        // from then on.
        var pipe = Create();
        try
        {
            while (true)
            {
                try
                {
                    // Shutdown throws OperationCanceledException here and leaves the loop. The
                    // finally block disposes only the instance that is still waiting.
                    await pipe.WaitForConnectionAsync(stoppingToken);
                }
                catch (IOException e)
                {
                    log.LogWarning("Pipe dell'interfaccia: connessione non riuscita: {Message}", e.Message);
                    // A failed connection is not retried on the same instance: it is replaced.
                    await pipe.DisposeAsync();
                    pipe = Create();
                    continue;
                }
                // Il prossimo server ascolta prima che questo client sia servito, che ha un thread suo:
                // il pipe non resta mai senza server e un comando lento non ferma gli altri.
                var connected = pipe;
                pipe = Create();
                // Not awaited. ServeAsync handles its own connection errors and disposes the pipe.
                // CancellationToken.None lets an accepted client still be handled.
                _ = Task.Run(() => ServeAsync(connected, stoppingToken), CancellationToken.None);
            }
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances is needed because every client being served keeps its own instance
    /// open while a new one listens.
    /// </summary>
    private NamedPipeServerStream Create() => OperatingSystem.IsWindows()
        ? CreateForUsers()
        : new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // The pipe is disposed on every exit path, including errors.
        await using var _ = pipe;
        try
        {
            var line = await IpcPipe.ReadLineAsync(pipe, ct);
            // Null: the client closed the pipe without sending a line.
            if (line is null)
                return;
            IpcResponse response;
            try
            {
                // A JSON "null" body deserializes to null. Turning it into a JsonException gets
                // the client an error reply.
                var request = JsonSerializer.Deserialize<IpcRequest>(line, IpcPipe.Json)
                    ?? throw new JsonException("richiesta vuota");
                response = await commands.ExecuteAsync(request, ct);
            }
            catch (JsonException e)
            {
                // A malformed request still gets exactly one response line.
                response = new IpcResponse(false, "Richiesta non valida: " + e.Message);
            }
            await IpcPipe.WriteLineAsync(pipe, response, ct);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or OperationCanceledException)
        {
            // A client that goes away, or a shutdown, is expected here, so it is only logged at
            // debug level.
            log.LogDebug("Connessione dell'interfaccia chiusa: {Message}", e.Message);
        }
    }

    /// <summary>Il servizio gira come SYSTEM: gli utenti autenticati devono poter leggere e scrivere il pipe.</summary>
    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreateForUsers()
    {
        var security = new PipeSecurity();
        // Authenticated users get read and write only, enough to send a request and read the
        // reply.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The service's own account keeps full control over the pipe it hosts.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Zero buffer sizes ask for the system defaults.
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }
}
