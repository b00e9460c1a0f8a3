// Stand-in for the Teltaren cloud gateway and the fleet console (the maker's servers cannot be had here).
// Usage: TeltarenGateway <data folder> [--urls http://127.0.0.1:5080] [--key K] [--heartbeat 60]
//        TeltarenGateway hash <password>   (prints a ManagedPolicy.UnlockHash)
// Every answer is computed from the data folder and the request; see the README for the folder's files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Teltaren.Core.Cloud;
using Teltaren.Core.Fleet;
using Teltaren.Core.Signatures;
using Teltaren.Core.Updates;

if (args is ["hash", var password])
{
    var salt = RandomNumberGenerator.GetBytes(16);
    var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);
    Console.WriteLine($"pbkdf2-sha256$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
    return 0;
}
if (args.Length == 0 || args[0].StartsWith('-'))
{
    Console.Error.WriteLine("Uso: TeltarenGateway <cartella dati> [--urls http://127.0.0.1:5080] [--key K] [--heartbeat 60] | hash <password>");
    return 2;
}

var data = Directory.CreateDirectory(Path.GetFullPath(args[0])).FullName;
string At(string name) => Path.Combine(data, name);
var json = SignatureDatabase.Json;
var gate = new object();

// Signing key: made on first start, its public half (base64 SubjectPublicKeyInfo) on one line for CloudOptions.PublicKey.
var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (File.Exists(At("signing-key.pem"))) ecdsa.ImportFromPem(File.ReadAllText(At("signing-key.pem")));
else File.WriteAllText(At("signing-key.pem"), ecdsa.ExportPkcs8PrivateKeyPem());
File.WriteAllText(At("public-key.txt"), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()) + "\n");
string Sign(string text) => Convert.ToBase64String(ecdsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

T? Load<T>(string name) => File.Exists(At(name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(At(name)), json) : default;
void Save(string name, object value)
{
    Directory.CreateDirectory(Path.GetDirectoryName(At(name))!);
    File.WriteAllText(At(name) + ".tmp", JsonSerializer.Serialize(value, json));
    File.Move(At(name) + ".tmp", At(name), overwrite: true);
}
string Sha256Of(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }
IEnumerable<string> Files(string dir, string pattern) => Directory.Exists(At(dir)) ? Directory.GetFiles(At(dir), pattern) : [];

var builder = WebApplication.CreateBuilder(args[1..]);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64L << 20);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var key = builder.Configuration["key"];
var heartbeatSeconds = builder.Configuration.GetValue("heartbeat", 60);
var app = builder.Build();
app.Logger.LogInformation("Gateway sostitutivo su {Data}; chiave pubblica in {Key}", data, At("public-key.txt"));

app.Use(async (ctx, next) =>
{
    if (!string.IsNullOrEmpty(key) && ctx.Request.Headers["X-Teltaren-Key"] != key) ctx.Response.StatusCode = 401;
    else await next();
});

app.MapPost("api/v1/lookup", (LookupRequest req) =>
{
    if (req.Hashes is null || req.Hashes.Count > 500) return Results.BadRequest();
    var known = new Dictionary<string, KnownHash>(Load<Dictionary<string, KnownHash>>("verdicts.json") ?? [], StringComparer.OrdinalIgnoreCase);
    return Results.Ok(new LookupResponse(req.Hashes.Select(h => known.TryGetValue(h, out var v)
        ? new LookupResult(h, v.Verdict, v.ThreatName, v.Source, v.AiScore)
        : new LookupResult(h, CloudVerdict.Unknown, null, null)).ToList()));
});

app.MapPost("api/v1/samples", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Results.BadRequest();
    await using var upload = file.OpenReadStream();
    var sha = Convert.ToHexString(await SHA256.HashDataAsync(upload)).ToLowerInvariant();
    if (!string.Equals(sha, form["sha256"], StringComparison.OrdinalIgnoreCase)) return Results.BadRequest();
    Directory.CreateDirectory(At("samples"));
    upload.Position = 0;
    await using (var output = File.Create(Path.Combine(At("samples"), sha))) await upload.CopyToAsync(output);
    app.Logger.LogInformation("Campione ricevuto: {Sha} ({Name})", sha, form["fileName"].ToString());
    return Results.Ok(new SubmitResponse(sha, "Received"));
});

app.MapGet("api/v1/signatures", (long since) =>
{
    var newer = Files("signatures", "*.json")
        .Select(f => JsonSerializer.Deserialize<SignatureFile>(File.ReadAllText(f), json)!)
        .Where(f => f.Version > since).OrderBy(f => f.Version).ToList();
    return newer.Count == 0 ? new SignatureFile(since) : newer.Aggregate(SignatureDatabase.Empty, (db, f) => db.Merge(f)).ToFile();
});

(Version Version, string Path)? LatestZip() => Files("updates", "*.zip")
    .Select(p => (Ok: Version.TryParse(Path.GetFileNameWithoutExtension(p).Split('-')[^1], out var v), v, p))
    .Where(z => z.Ok).Select(z => (z.v!, z.p)).OrderByDescending(z => z.Item1)
    .Select(z => ((Version, string)?)z).FirstOrDefault();

app.MapGet("api/v1/updates/latest", () =>
{
    if (LatestZip() is not var (version, path)) return Results.NotFound();
    var (v, sha, size) = (version.ToString(), Sha256Of(path), new FileInfo(path).Length);
    return Results.Ok(new SignedManifest(v, sha, size, Sign($"{v}\n{sha}\n{size}")));
});

app.MapGet("api/v1/updates/package/{sha256}", (string sha256) =>
    Files("updates", "*.zip").FirstOrDefault(p => string.Equals(Sha256Of(p), sha256, StringComparison.OrdinalIgnoreCase)) is { } path
        ? Results.File(path, "application/zip") : Results.NotFound());

app.MapGet("api/v1/webblock", (string? have) =>
{
    if (!File.Exists(At("webblock.txt"))) return Results.NotFound();
    var version = Sha256Of(At("webblock.txt"))[..16];
    if (have == version) return Results.NoContent();
    var body = new StringBuilder(version).Append('\n');
    foreach (var line in File.ReadLines(At("webblock.txt")).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        body.Append(string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))).Append('\n');
    var text = body.ToString();
    return Results.Bytes(Encoding.UTF8.GetBytes(text + "signature " + Sign(text) + "\n"), "text/plain; charset=utf-8");
});

app.MapPost("api/v1/devices/enroll", (EnrollRequest req) =>
{
    lock (gate)
    {
        var codes = File.Exists(At("enroll-codes.txt")) ? File.ReadAllLines(At("enroll-codes.txt")).ToList() : [];
        var index = codes.FindIndex(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var c, ..] && c == req.Token?.Trim());
        if (index < 0) return Results.Unauthorized();
        var group = codes[index].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) is [_, var g] ? g.Trim() : "Default";
        codes.RemoveAt(index);
        File.WriteAllLines(At("enroll-codes.txt"), codes);
        var devices = Load<Dictionary<Guid, Device>>("devices.json") ?? [];
        var response = new EnrollResponse(Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), group);
        devices[response.DeviceId] = new Device(response.DeviceSecret, group, req.Hostname, 0);
        Save("devices.json", devices);
        app.Logger.LogInformation("Dispositivo {Host} registrato come {Id} nel gruppo {Group}", req.Hostname, response.DeviceId, group);
        return Results.Ok(response);
    }
});

app.MapPost("api/v1/devices/heartbeat", (HttpRequest request, Heartbeat hb) =>
{
    lock (gate)
    {
        var devices = Load<Dictionary<Guid, Device>>("devices.json") ?? [];
        if (!Guid.TryParse(request.Headers["X-Teltaren-Device"], out var id) || !devices.TryGetValue(id, out var device)
            || device.Secret != request.Headers["X-Teltaren-Device-Secret"])
            return Results.Unauthorized();
        Save($"devices/{id}.json", new { ReceivedAt = DateTimeOffset.UtcNow, Heartbeat = hb });
        var ack = hb.NewDetections.Select(e => e.Sequence).Append(device.Ack).Max();
        devices[id] = device with { Ack = ack };
        Save("devices.json", devices);
        var commands = Load<List<RemoteCommand>>("commands.json") ?? [];
        if (commands.Count > 0) Save("commands.json", Array.Empty<RemoteCommand>());
        return Results.Ok(new HeartbeatResponse(commands, heartbeatSeconds, ack, Load<ManagedPolicy>("policy.json"), HasPolicyInfo: true));
    }
});

app.Run();
return 0;

/// <summary>An entry of verdicts.json (keyed by SHA-256).</summary>
record KnownHash(CloudVerdict Verdict, string? ThreatName, string? Source, double? AiScore = null);

/// <summary>An enrolled device in devices.json (keyed by DeviceId); Ack is the highest detection Sequence received.</summary>
record Device(string Secret, string Group, string Hostname, long Ack);
