using Microsoft.Extensions.Hosting;

namespace Teltaren.Service;

// PLACEHOLDER: filled under issue "Fleet".
public sealed class HeartbeatService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
