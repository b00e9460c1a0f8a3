using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Teltaren.Core;
using Teltaren.Core.Cloud;
using Teltaren.Core.Engines;
using Teltaren.Core.Fleet;
using Teltaren.Core.Protection;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Scanning;
using Teltaren.Core.Signatures;
using Teltaren.Core.Updates;
using Teltaren.Core.Web;
using Teltaren.Service;

if (OperatingSystem.IsWindows())
    SelfProtection.HardenCurrentProcess();

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Services.AddWindowsService(o => o.ServiceName = Teltarenn.MainService);

// appsettings.json e riga di comando, poi le scelte fatte dall'interfaccia, che valgono sopra.
var options = builder.Configuration.GetSection("Teltaren").Get<TeltarenOptions>() ?? new TeltarenOptions();
var prefs = UserPreferences.Load(options);
if (prefs.QuarantinePotentiallyUnwanted is { } removeUnwanted) options.QuarantinePotentiallyUnwanted = removeUnwanted;
if (prefs.SubmitUnknownSamples is { } submit) options.Cloud.SubmitUnknownSamples = submit;
if (prefs.WebProtection is { } webProtection) options.WebProtection = webProtection;
Directory.CreateDirectory(options.DataDirectory);

var services = builder.Services;
services.AddSingleton(options);
services.AddSingleton(new HttpClient());
services.AddSingleton<CloudClient>();
services.AddSingleton<SignatureStore>();
services.AddSingleton<AllowList>();
services.AddSingleton<QuarantineManager>();
services.AddSingleton<IDetectionEngine, HashSignatureEngine>();
services.AddSingleton<IDetectionEngine, PatternEngine>();
services.AddSingleton<IDetectionEngine, HeuristicEngine>();
services.AddSingleton<IBatchDetectionEngine, CloudEngine>();
services.AddSingleton<ScanEngine>();
services.AddSingleton<RealTimeProtection>();
services.AddSingleton<ManagedPolicyStore>();
services.AddSingleton<WebProtection>();
services.AddSingleton<UpdateManager>();
services.AddSingleton<ProtectionCoordinator>();
services.AddHostedService(sp => sp.GetRequiredService<ProtectionCoordinator>());
services.AddSingleton<UpdateService>();
services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());
services.AddSingleton<HeartbeatService>();
services.AddHostedService(sp => sp.GetRequiredService<HeartbeatService>());
services.AddHostedService<IpcServer>();
services.AddHostedService<TamperWatch>();

var host = builder.Build();
host.Services.GetRequiredService<ILogger<ProtectionCoordinator>>()
    .LogInformation("Servizio Teltaren avviato, dati in {Dir}", options.DataDirectory);
await host.RunAsync();
