using Microsoft.Extensions.Hosting;

namespace Teltaren.Service;

// PLACEHOLDER: filled under issue "IPC server".
public sealed class IpcServer : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
