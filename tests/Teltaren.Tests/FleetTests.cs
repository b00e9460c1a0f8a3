/*
 * Tests device management: a managed policy that locks settings behind a PBKDF2 admin password,
 * and a heartbeat loop that enrols the device, applies the returned policy and runs remote
 * commands. The heartbeat test builds the full service with an HttpClient over a fake gateway.
 * That gateway records every enrolment and beat and answers from a queue. A fake time provider
 * drives the unlock window, so expiry is checked without waiting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Teltaren.Core;
using Teltaren.Core.Fleet;
using Teltaren.Core.Ipc;
using Teltaren.Core.Quarantine;
using Teltaren.Core.Security;
using Teltaren.Core.Signatures;
using Teltaren.Service;

namespace Teltaren.Tests;

public sealed class FleetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Policy_locks_the_settings_until_the_admin_password_unlocks_them()
    {
        // Builds a hash made of an algorithm tag, iteration count 50000, base64 salt and a base64
        // 32-byte derived key. Pbkdf2.Check must accept it for the exact password and reject a
        // change of letter case.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = "pbkdf2-sha256$50000$" + Convert.ToBase64String(salt) + "$"
            + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("segreta", salt, 50000, HashAlgorithmName.SHA256, 32));
        Assert.True(Pbkdf2.Check("segreta", hash));
        Assert.False(Pbkdf2.Check("Segreta", hash));

        // Time is fake, so advancing it by UnlockDuration checks that an unlock expires and the
        // settings lock again.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var store = new ManagedPolicyStore(new TeltarenOptions { DataDirectory = _root }, time);
        store.Save(new ManagedPolicy("Acme", "Uffici", UnlockHash: hash));
        Assert.True(store.IsLocked);
        Assert.Equal(UnlockResult.WrongPassword, store.TryUnlock("sbagliata"));
        Assert.Equal(UnlockResult.Unlocked, store.TryUnlock("segreta"));
        Assert.False(store.IsLocked);
        time.Advance(ManagedPolicyStore.UnlockDuration);
        Assert.True(store.IsLocked);

        // Four more wrong passwords are answered as wrong. The next attempt gets TooManyAttempts,
        // and so does the right password, so the limit applies whatever is typed.
        for (var i = 1; i < 5; i++)
            Assert.Equal(UnlockResult.WrongPassword, store.TryUnlock("sbagliata"));
        Assert.Equal(UnlockResult.TooManyAttempts, store.TryUnlock("sbagliata"));
        Assert.Equal(UnlockResult.TooManyAttempts, store.TryUnlock("segreta"));

        // Tentativi contemporanei: non più di cinque prima del blocco.
        time.Advance(TimeSpan.FromMinutes(10));
        // Ten threads try at once and exactly four get WrongPassword, so concurrent calls cannot
        // get past the attempt limit.
        var results = new UnlockResult[10];
        var threads = Enumerable.Range(0, results.Length)
            .Select(i => new Thread(() => results[i] = store.TryUnlock("sbagliata"))).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.Equal(4, results.Count(r => r == UnlockResult.WrongPassword));
    }

    [Fact]
    public async Task Enrolled_device_beats_applies_the_policy_and_reports_its_commands_next_beat()
    {
        var gateway = new FakeGateway();
        using var host = IpcTests.Service(_root, (o, services) =>
        {
            o.Cloud.Enabled = true;
            o.Cloud.BaseUrl = "http://127.0.0.1:9/";
            services.AddSingleton(new HttpClient(gateway));
        });
        var options = host.Services.GetRequiredService<TeltarenOptions>();
        var commands = host.Services.GetRequiredService<ServiceCommands>();
        var heartbeat = host.Services.GetRequiredService<HeartbeatService>();
        var policies = host.Services.GetRequiredService<ManagedPolicyStore>();

        // Before enrolment a beat asks to wait five minutes and reaches no gateway: the first
        // recorded beat is the one after enrolment.
        Assert.Equal(TimeSpan.FromMinutes(5), await heartbeat.BeatAsync(default));
        // The fake gateway enrols only the token 123456. Any other token gets 401 and the command
        // fails.
        Assert.False((await commands.ExecuteAsync(new(IpcCommand.Enroll, Token: "000000"), default)).Ok);
        Assert.True((await commands.ExecuteAsync(new(IpcCommand.Enroll, Token: "123456"), default)).Ok);
        Assert.Equal("Uffici", DeviceIdentity.Load(options)?.Group);

        var file = Path.Combine(_root, "trovato.exe");
        File.WriteAllText(file, "x");
        var item = (await host.Services.GetRequiredService<QuarantineManager>().QuarantineAsync(
            new Detection(file, "Test", Severity.High, "Test", null, DateTimeOffset.UtcNow), default)).Item!;
        var restore = new RemoteCommand(Guid.NewGuid(), RemoteAction.Restore, item.Id.ToString());
        var delete = new RemoteCommand(Guid.NewGuid(), RemoteAction.DeleteQuarantined, "non-un-id");
        // The first answer carries a restore of a real quarantined item, a delete with an invalid
        // id, an interval of 30 and a policy. The second answer has interval 0.
        gateway.Answers.Enqueue(new HeartbeatResponse([restore, delete], 30, 0,
            new ManagedPolicy("Acme", "Uffici", RealTime: false, SubmitSamples: true, WebProtection: false), true));
        gateway.Answers.Enqueue(new HeartbeatResponse([], 0, 0));

        // This beat reports the quarantine contents and applies the policy, which locks settings
        // and turns sample submission on. It also runs the restore, which brings the file back.
        Assert.Equal(TimeSpan.FromSeconds(30), await heartbeat.BeatAsync(default));
        Assert.Equal(item.Id, Assert.Single(gateway.Beats[0].Quarantine).Id);
        Assert.True(policies.IsLocked);
        Assert.True(options.Cloud.SubmitUnknownSamples);
        Assert.True(File.Exists(file));

        // A zero interval comes back as 60 seconds. This beat carries the earlier command results:
        // success for the restore and failure for the invalid id.
        Assert.Equal(TimeSpan.FromSeconds(60), await heartbeat.BeatAsync(default));
        Assert.Equal("Acme", gateway.Beats[1].Status.ManagedBy);
        Assert.Equal([(restore.Id, true), (delete.Id, false)], gateway.Beats[1].Results.Select(r => (r.Id, r.Ok)));

        // Nessuna risposta pronta: 401, il dispositivo è stato tolto dalla flotta.
        Assert.Equal(TimeSpan.FromMinutes(5), await heartbeat.BeatAsync(default));
        // After the 401 both the device identity and the current policy are removed.
        Assert.Null(DeviceIdentity.Load(options));
        Assert.Null(policies.Current);
    }

    /// <summary>Il gateway: iscrive il codice 123456 e risponde ai battiti con le risposte in coda, poi 401.</summary>
    private sealed class FakeGateway : HttpMessageHandler
    {
        public readonly Queue<HeartbeatResponse> Answers = new();
        public readonly List<Heartbeat> Beats = [];

        /// <summary>
        /// Requests ending in /enroll are answered by token. Every other request is recorded as a
        /// heartbeat and gets the next queued response. A null answer becomes 401 Unauthorized.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            object? answer;
            if (request.RequestUri!.AbsolutePath.EndsWith("/enroll"))
                answer = (await request.Content!.ReadFromJsonAsync<EnrollRequest>(SignatureDatabase.Json, ct))!.Token == "123456"
                    ? new EnrollResponse(Guid.NewGuid(), "segreto", "Uffici") : null;
            else
            {
                Beats.Add((await request.Content!.ReadFromJsonAsync<Heartbeat>(SignatureDatabase.Json, ct))!);
                answer = Answers.TryDequeue(out var next) ? next : null;
            }
            return answer is null
                ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer, answer.GetType(), options: SignatureDatabase.Json) };
        }
    }
}
