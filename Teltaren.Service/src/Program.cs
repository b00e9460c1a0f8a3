/*
 * Entry point of the service. On Windows it hardens the process first. It then builds a generic
 * host, merges the configuration with the saved user preferences and creates the data folder.
 * Finally it registers the object graph through ServiceSetup and runs until the host is stopped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Teltaren.Core;
using Teltaren.Core.Protection;
using Teltaren.Service;

if (OperatingSystem.IsWindows())
    SelfProtection.HardenCurrentProcess();

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
// Outside the Windows service manager this registration has no effect, and the host runs as a
// console application.
builder.Services.AddWindowsService(o => o.ServiceName = Watchdog.MainService);

// appsettings.json e riga di comando, poi le scelte fatte dall'interfaccia, che valgono sopra.
var options = builder.Configuration.GetSection("Teltaren").Get<TeltarenOptions>() ?? new TeltarenOptions();
var prefs = UserPreferences.Load(options);
// A null preference means the interface never made that choice, so the configured value stays in
// force.
if (prefs.QuarantinePotentiallyUnwanted is { } removeUnwanted) options.QuarantinePotentiallyUnwanted = removeUnwanted;
if (prefs.SubmitUnknownSamples is { } submit) options.Cloud.SubmitUnknownSamples = submit;
if (prefs.WebProtection is { } webProtection) options.WebProtection = webProtection;
Directory.CreateDirectory(options.DataDirectory);

ServiceSetup.AddTeltaren(builder.Services, options);

var host = builder.Build();
host.Services.GetRequiredService<ILogger<ProtectionCoordinator>>()
    .LogInformation("Servizio Teltaren avviato, dati in {Dir}", options.DataDirectory);
await host.RunAsync();
