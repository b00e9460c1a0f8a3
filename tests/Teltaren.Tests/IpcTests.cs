/*
 * Tests the service through its named pipe. Each test gets a full service host on a temporary
 * folder with a unique pipe name and talks to it with IpcClient. Tests cover status, a scan
 * followed by quarantine and restore, settings refused under a managed policy, saved preferences,
 * real-time protection and recovery from a malformed request. Other test classes reuse Service to
 * build the same host with their own changes.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Teltaren.Core;
using Teltaren.Core.Fleet;
using Teltaren.Core.Ipc;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Signatures;
using Teltaren.Service;

namespace Teltaren.Tests;

public sealed class IpcTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;
    /// <summary>
    /// A unique pipe name per instance keeps hosts running at the same time from answering each
    /// other's clients.
    /// </summary>
    private readonly string _pipe = "teltaren-test-" + Guid.NewGuid().ToString("N");
    private IHost _host = null!;
    private IpcClient _client = null!;

    /// <summary>Il servizio montato come in Program.cs, con dati, file hosts e porte da test.</summary>
    internal static IHost Service(string root, Action<TeltarenOptions, IServiceCollection>? change = null)
    {
        var options = new TeltarenOptions
        {
            DataDirectory = Path.Combine(root, "data"), RealTimeProtection = false,
            HostsFile = Path.Combine(root, "hosts"), WebBlockHttpPort = 0, WebBlockHttpsPort = 0,
        };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        ServiceSetup.AddTeltaren(builder.Services, options);
        change?.Invoke(options, builder.Services);
        return builder.Build();
    }

    public async Task InitializeAsync()
    {
        _host = Service(_root);
        // The pipe name is set before StartAsync, so the server listens on it rather than on its
        // default.
        _host.Services.GetServices<IHostedService>().OfType<IpcServer>().Single().PipeName = _pipe;
        await _host.StartAsync();
        _client = new IpcClient { PipeName = _pipe };
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Status_is_completed_with_version_and_install_folder()
    {
        var status = await _client.GetAsync<ServiceStatus>(new(IpcCommand.Status));
        var updates = _host.Services.GetRequiredService<UpdateService>();
        // These status fields come from the update service and the running process, so they are
        // compared with those directly.
        Assert.Equal(updates.CurrentVersion, status.Version);
        Assert.Equal(updates.LastMessage, status.UpdateMessage);
        Assert.Equal(AppContext.BaseDirectory, status.InstallDir);
        Assert.Null(status.RunningScan);
    }

    [Fact]
    public async Task Custom_scan_reports_its_detection_which_is_quarantined_and_restored()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
        var file = Path.Combine(folder, "fattura.pdf.exe");
        File.WriteAllText(file, "finto programma");

        // The Scan command only starts the scan, so the loop polls status every 50 ms until no
        // scan is running.
        Assert.True((await _client.SendAsync(new(IpcCommand.Scan, ScanKind.Custom, Path: folder))).Ok);
        while ((await _client.GetAsync<ServiceStatus>(new(IpcCommand.Status))).RunningScan is not null)
            await Task.Delay(50);
        // Detections after sequence 0 return the new event, while asking after its own sequence
        // returns nothing, so After is exclusive.
        var found = Assert.Single(await _client.GetAsync<DetectionEvent[]>(new(IpcCommand.Detections, After: 0)));
        Assert.Equal(file, found.Detection.Path);
        Assert.Empty(await _client.GetAsync<DetectionEvent[]>(new(IpcCommand.Detections, After: found.Sequence)));

        // The Quarantine command takes the detection's sequence in After to choose what to remove.
        var removal = await _client.GetAsync<RemovalResult>(new(IpcCommand.Quarantine, After: found.Sequence));
        Assert.Equal(RemovalOutcome.Quarantined, removal.Outcome);
        Assert.False(File.Exists(file));
        var item = Assert.Single(await _client.GetAsync<QuarantineItem[]>(new(IpcCommand.QuarantineList)));
        Assert.Equal(file, await _client.GetAsync<string>(new(IpcCommand.Restore, Id: item.Id)));
        Assert.True(File.Exists(file));
        // The item left quarantine on the first restore, so a second restore fails.
        var again = await _client.SendAsync(new(IpcCommand.Restore, Id: item.Id));
        Assert.False(again.Ok);
    }

    [Fact]
    public async Task Setters_are_refused_while_a_policy_locks_the_settings()
    {
        Assert.True((await _client.SendAsync(new(IpcCommand.SetSubmitSamples, Enabled: true))).Ok);
        // Saving a policy directly in the store is enough to lock settings for later pipe
        // commands.
        _host.Services.GetRequiredService<ManagedPolicyStore>().Save(new ManagedPolicy("Acme", "Uffici", SubmitSamples: true));

        var refused = await _client.SendAsync(new(IpcCommand.SetSubmitSamples, Enabled: false));

        Assert.False(refused.Ok);
        Assert.Contains("bloccate", refused.Error);
        var status = await _client.GetAsync<ServiceStatus>(new(IpcCommand.Status));
        Assert.True(status.SettingsLocked);
        // The locked setting keeps the value it had before the policy arrived.
        Assert.True(status.SubmitUnknownSamples);
    }

    [Fact]
    public async Task Removal_sample_and_web_choices_are_kept_for_the_next_start()
    {
        foreach (var command in new[] { IpcCommand.SetRemoveUnwanted, IpcCommand.SetSubmitSamples, IpcCommand.SetWebProtection })
            Assert.True((await _client.SendAsync(new(command, Enabled: true))).Ok);

        var status = await _client.GetAsync<ServiceStatus>(new(IpcCommand.Status));
        Assert.Equal((true, true, true), (status.QuarantinePotentiallyUnwanted, status.SubmitUnknownSamples, status.WebProtection));
        // Loading preferences from the same data folder with fresh options shows the choices were
        // written to disk, not only held in memory.
        var saved = UserPreferences.Load(new TeltarenOptions { DataDirectory = Path.Combine(_root, "data") });
        Assert.Equal((true, true, true), (saved.QuarantinePotentiallyUnwanted, saved.SubmitUnknownSamples, saved.WebProtection));
    }

    [Fact]
    public async Task Real_time_protection_quarantines_a_known_file_until_it_is_switched_off()
    {
        var watched = Directory.CreateDirectory(Path.Combine(_root, "watch")).FullName;
        // A second host in its own subfolder, with its own pipe, watching one folder in real time.
        // This keeps it apart from the host started in InitializeAsync.
        using var host = Service(Path.Combine(_root, "rt"), (o, _) => (o.RealTimeProtection, o.RealTimePaths) = (true, [watched]));
        var pipe = _pipe + "-rt";
        host.Services.GetServices<IHostedService>().OfType<IpcServer>().Single().PipeName = pipe;
        // The hash signature is applied before start, so any file whose content is campione is
        // known as malicious.
        host.Services.GetRequiredService<SignatureStore>().Apply(
            new SignatureFile(1, [new HashSignature(SignatureTests.Sha("campione"), "Test.RealTime", Severity.Malicious)]));
        var quarantine = host.Services.GetRequiredService<QuarantineManager>();
        await host.StartAsync();
        var client = new IpcClient { PipeName = pipe };
        // ExecuteAsync gira su un altro thread: si aspetta che la protezione sia partita
        for (var i = 0; i < 100 && !(await client.GetAsync<ServiceStatus>(new(IpcCommand.Status))).RealTimeEnabled; i++)
            await Task.Delay(50);
        await Task.Delay(250);

        var first = Path.Combine(watched, "uno.exe");
        File.WriteAllText(first, "campione");
        // Polls for up to ten seconds until the watcher has quarantined the file.
        for (var i = 0; i < 100 && quarantine.List().Count == 0; i++)
            await Task.Delay(100);
        Assert.Equal(first, Assert.Single(quarantine.List()).OriginalPath);

        Assert.True((await client.SendAsync(new(IpcCommand.SetRealTime, Enabled: false))).Ok);
        var second = Path.Combine(watched, "due.exe");
        File.WriteAllText(second, "campione");
        // No event signals that nothing happened, so a fixed three-second pause gives the watcher
        // time to act. The file still existing shows protection is off.
        await Task.Delay(3000);
        Assert.True(File.Exists(second));
        await host.StopAsync();
    }

    [Fact]
    public async Task Malformed_line_gets_an_error_answer_and_the_server_goes_on()
    {
        // A raw pipe client writes an incomplete JSON line ended by a newline. The server must
        // answer it with an error instead of dropping the connection.
        await using (var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await pipe.ConnectAsync(5000);
            await pipe.WriteAsync("{\"command\":\n"u8.ToArray());
            var answer = JsonSerializer.Deserialize<IpcResponse>(
                (await IpcPipe.ReadLineAsync(pipe, CancellationToken.None))!, IpcPipe.Json)!;
            Assert.False(answer.Ok);
            Assert.StartsWith("Richiesta non valida", answer.Error);
        }
        // The server keeps answering other clients after the bad request.
        Assert.True((await _client.SendAsync(new(IpcCommand.Status))).Ok);
    }
}
