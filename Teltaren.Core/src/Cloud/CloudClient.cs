/*
 * Talks to the Teltaren cloud gateway through one shared HttpClient for fleet enrollment,
 * heartbeats, hash lookups, sample uploads, update packages, the blocked-site list and signature
 * deltas. The constructor fixes the base address, timeout and API-key header. EnsureDeviceHeaders
 * adds the device credentials to that same client before every device-scoped call. Non-success
 * statuses throw, except for the specific codes each method maps to null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Teltaren.Core.Fleet;
using Teltaren.Core.Signatures;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Teltaren.Core.Cloud;

/// <summary>
/// Client del gateway cloud Teltaren:
/// - gli hash si inviano in batch (limite server: 500);
/// - le firme si scaricano in versioni incrementali, non l'intero database;
/// - un solo HttpClient riusato per tutto.
/// </summary>
public sealed class CloudClient
{
    /// <summary>
    /// Reuses the signature database's serializer options so every request and response body
    /// follows that JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = SignatureDatabase.Json;

    private readonly HttpClient _http;
    private readonly CloudOptions _options;
    private readonly ILogger _log;
    private readonly TeltarenOptions _all;
    /// <summary>
    /// DeviceId whose headers are currently installed on the client; null until credentials have
    /// been applied once.
    /// </summary>
    private Guid? _deviceHeaders;
    private readonly object _headersLock = new();

    public CloudClient(HttpClient http, TeltarenOptions options, ILogger<CloudClient>? log = null)
    {
        _http = http;
        _options = options.Cloud;
        _all = options;
        _log = log ?? NullLogger<CloudClient>.Instance;
        // Trimming and re-adding a single trailing slash makes relative paths such as
        // "api/v1/lookup" resolve under the base path. For a base ending in "/gw", a missing slash
        // would make Uri resolution drop "gw".
        if (!string.IsNullOrEmpty(_options.BaseUrl))
            _http.BaseAddress = new Uri(_options.BaseUrl.TrimEnd('/') + "/");
        _http.Timeout = _options.Timeout;
        if (!string.IsNullOrEmpty(_options.ApiKey))
            _http.DefaultRequestHeaders.Add("X-Teltaren-Key", _options.ApiKey);
    }

    /// <summary>
    /// True only when the cloud is enabled and a BaseUrl was supplied to the constructor.
    /// </summary>
    public bool IsConfigured => _options.Enabled && _http.BaseAddress != null;

    private void EnsureDeviceHeaders()
    {
        // Identity is reloaded on every call, so newly written credentials take effect on the next
        // request.
        var creds = DeviceIdentity.Load(_all);
        lock (_headersLock)
        {
            // The headers are replaced only when the DeviceId changes. With no stored identity, no
            // device headers are added, and any already installed stay in place.
            if (creds is null || _deviceHeaders == creds.DeviceId) return;
            // Removing before adding keeps exactly one value per header, because
            // DefaultRequestHeaders.Add appends.
            _http.DefaultRequestHeaders.Remove("X-Teltaren-Device");
            _http.DefaultRequestHeaders.Remove("X-Teltaren-Device-Secret");
            _http.DefaultRequestHeaders.Add("X-Teltaren-Device", creds.DeviceId.ToString());
            _http.DefaultRequestHeaders.Add("X-Teltaren-Device-Secret", creds.DeviceSecret);
            _deviceHeaders = creds.DeviceId;
        }
    }

    /// <summary>Enroll del dispositivo nella flotta (ritorna null se non registrabile).</summary>
    public async Task<EnrollResponse?> EnrollAsync(EnrollRequest req, CancellationToken ct)
    {
        // Enrollment skips EnsureDeviceHeaders, so it relies on the API key plus any device
        // headers already installed.
        using var resp = await _http.PostAsJsonAsync("api/v1/devices/enroll", req, Json, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<EnrollResponse>(Json, ct);
    }

    public async Task<HeartbeatResponse?> HeartbeatAsync(Heartbeat hb, CancellationToken ct)
    {
        EnsureDeviceHeaders();
        using var resp = await _http.PostAsJsonAsync("api/v1/devices/heartbeat", hb, Json, ct);
        // A 401 means the gateway rejected the device credentials; callers get null instead of an
        // exception.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(Json, ct);
    }

    /// <summary>
    /// Interroga la cache/threat-intel cloud per un insieme di hash.
    /// "signed" = sottoinsieme per cui si richiedono verdetti firmati.
    /// </summary>
    public async Task<IReadOnlyList<LookupResult>> LookupAsync(
        IReadOnlyList<string> hashes, CancellationToken ct,
        IReadOnlySet<string>? signed = null, bool priority = false)
    {
        EnsureDeviceHeaders();
        var results = new List<LookupResult>(hashes.Count);
        // Il server accetta massimo 500 hash per richiesta
        foreach (var batch in hashes.Chunk(500))
        {
            // Only the hashes of this batch that are also in signed are requested as signed. An
            // empty intersection is sent as null.
            var wanted = signed == null ? null : batch.Where(signed.Contains).ToList();
            var req = new LookupRequest(batch, wanted is { Count: > 0 } ? wanted : null, priority);
            using var resp = await _http.PostAsJsonAsync("api/v1/lookup", req, Json, ct);
            resp.EnsureSuccessStatusCode();
            var payload = await resp.Content.ReadFromJsonAsync<LookupResponse>(Json, ct);
            if (payload != null) results.AddRange(payload.Results);
        }
        return results;
    }

    /// <summary>
    /// Invia il file al gateway insieme al suo SHA-256.
    /// </summary>
    public async Task<SubmitResponse?> SubmitSampleAsync(FileContext file, CancellationToken ct)
    {
        EnsureDeviceHeaders();
        var sha = await file.GetSha256Async(ct);
        // FileShare.ReadWrite | Delete lets other processes keep writing to, or deleting, the file
        // while it is uploaded. The hash is computed before the file is opened.
        var fs = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(sha), "sha256" },
                { new StringContent(file.FileName), "fileName" },
            };
            var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The part's file name is always "sample.bin"; the real name travels in the "fileName"
            // form field.
            form.Add(fileContent, "file", "sample.bin");
            using var resp = await _http.PostAsync("api/v1/samples", form, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<SubmitResponse>(Json, ct);
        }
        finally
        {
            await fs.DisposeAsync();
        }
    }

    /// <summary>
    /// Verifica se c'è un pacchetto di aggiornamento (manifest firmato).
    /// Ritorna null se il gateway non ne ha.
    /// </summary>
    public async Task<Updates.SignedManifest?> GetLatestUpdateAsync(CancellationToken ct)
    {
        EnsureDeviceHeaders();
        using var resp = await _http.GetAsync("api/v1/updates/latest", ct);
        // A 404 is the gateway's way of saying no update package exists.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<Updates.SignedManifest>(Json, ct);
    }

    /// <summary>Scarica il pacchetto di aggiornamento, con un limite di dimensione.</summary>
    public async Task DownloadUpdatePackageAsync(string sha256, string destination, long maxBytes, CancellationToken ct)
    {
        EnsureDeviceHeaders();
        // ResponseHeadersRead streams the body instead of buffering it, so the size limit applies
        // while downloading.
        using var resp = await _http.GetAsync($"api/v1/updates/package/{sha256}", HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var input = await resp.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(destination);
        var buf = new byte[81920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buf, ct)) > 0)
        {
            total += read;
            // The check runs before each write. With maxBytes 100000 and full 81920-byte reads,
            // the second read brings the total to 163840, and the call throws before that chunk is
            // written.
            if (total > maxBytes)
                throw new InvalidDataException("Pacchetto di aggiornamento troppo grande");
            await output.WriteAsync(buf.AsMemory(0, read), ct);
        }
    }

    /// <summary>
    /// Lista siti bloccati firmata. Ritorna null se già aggiornati
    /// o se il gateway non ne ha una.
    /// </summary>
    public async Task<byte[]?> GetWebBlockListAsync(string have, CancellationToken ct)
    {
        EnsureDeviceHeaders();
        using var resp = await _http.GetAsync(
            "api/v1/webblock?have=" + Uri.EscapeDataString(have),
            HttpCompletionOption.ResponseHeadersRead, ct);
        // 204 means the list identified by have is already current, and 404 means the gateway has
        // no list.
        if (resp.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();
        // Rejects only a declared Content-Length above 8 MiB (8388608 bytes).
        if (resp.Content.Headers.ContentLength is > 8L << 20)
            throw new InvalidDataException("Lista dei siti bloccati troppo grande");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Scarica un aggiornamento firme incrementale dopo <paramref name="sinceVersion"/>.
    /// Ritorna null se il gateway non è raggiungibile (funzionamento offline normale).
    /// </summary>
    public async Task<SignatureFile?> GetSignatureUpdateAsync(long sinceVersion, CancellationToken ct)
    {
        EnsureDeviceHeaders();
        try
        {
            // Only a delta after sinceVersion is requested, not the full database.
            return await _http.GetFromJsonAsync<SignatureFile>(
                $"api/v1/signatures?since={sinceVersion}", Json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException { InnerException: TimeoutException })
        {
            _log.LogWarning("Aggiornamento firme non riuscito: {Message}", ex.Message);
            return null;
        }
    }
}
