/*
 * Registers every service object as a singleton on the given collection. The coordinator, update
 * service and heartbeat service are also started as hosted services, together with the pipe server
 * and the tamper watch. Because Program.cs and the tests call the same method, both get the same
 * graph.
 */
using Microsoft.Extensions.DependencyInjection;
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

namespace Teltaren.Service;

/// <summary>Il grafo degli oggetti del servizio: lo monta Program.cs, e allo stesso modo i test.</summary>
public static class ServiceSetup
{
    public static void AddTeltaren(IServiceCollection services, TeltarenOptions options)
    {
        services.AddSingleton(options);
        // One HttpClient instance is shared by every service that asks for it.
        services.AddSingleton(new HttpClient());
        services.AddSingleton<CloudClient>();
        services.AddSingleton<SignatureStore>();
        services.AddSingleton<AllowList>();
        services.AddSingleton<QuarantineManager>();
        // Three IDetectionEngine registrations: a constructor asking for
        // IEnumerable<IDetectionEngine> receives all three, in this order.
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
        // Each hosted service is resolved from its singleton. The instance that runs in the
        // background is then the same one other services get injected. With AddHostedService<T>
        // alone, the container would build a second instance.
        services.AddHostedService(sp => sp.GetRequiredService<ProtectionCoordinator>());
        services.AddSingleton<UpdateService>();
        services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());
        services.AddSingleton<HeartbeatService>();
        services.AddHostedService(sp => sp.GetRequiredService<HeartbeatService>());
        services.AddHostedService<IpcServer>();
        services.AddHostedService<TamperWatch>();
        // Registering ServiceCommands after IpcServer is fine, because singletons are built only
        // when first resolved.
        services.AddSingleton<ServiceCommands>();
    }
}
