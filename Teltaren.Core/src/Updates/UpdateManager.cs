/*
 * Checks the gateway's signed manifest and, when it passes every gate, stages the package it
 * names. CheckAndStageAsync tests in order: cloud configured, manifest present, public key set,
 * signature valid, version parsable, newer than the running assembly, and not in the failed list.
 * Only then does it download package.zip, rehash it and extract it into staging. Every exit goes
 * through Done, which sets LastMessage and logs. MarkFailed adds versions to failed-versions.json,
 * which ReadFailed loads on each check.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Teltaren.Core.Cloud;
using Teltaren.Core.Security;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Updates;

/// <summary>Manifest dell'ultima versione: <see cref="Signature"/> firma <c>{Version}\n{Sha256}\n{Size}</c> in UTF-8.</summary>
public sealed record SignedManifest(string Version, string Sha256, long Size, string Signature);

public enum UpdateCheckResult { UpToDate, Staged, Failed }

/// <summary>Pacchetto verificato ed estratto in <see cref="Directory"/>, pronto per update-apply.ps1.</summary>
public sealed record StagedUpdate(SignedManifest Manifest, string Directory);

/// <summary>
/// Controlla il manifest firmato del gateway, scarica il pacchetto della versione nuova, ne verifica
/// lo SHA-256 e lo estrae nella cartella degli aggiornamenti. L'installazione spetta a update-apply.ps1.
/// </summary>
public sealed class UpdateManager(CloudClient cloud, TeltarenOptions options, ILogger<UpdateManager> log)
{
    /// <summary>
    /// Recomputed on each access, so it follows any change to UpdatesDirectory.
    /// </summary>
    private string FailedFile => Path.Combine(options.UpdatesDirectory, "failed-versions.json");

    /// <summary>Esito dell'ultimo controllo, mostrato nello stato.</summary>
    public string LastMessage { get; private set; } = "Aggiornamenti non ancora controllati";

    /// <summary>Versione del programma in esecuzione (il servizio; altrimenti questa libreria).</summary>
    public Version CurrentVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version
        ?? typeof(UpdateManager).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Prepara l'aggiornamento se il gateway ne offre uno firmato, più nuovo e mai fallito.
    /// Gli errori di rete o di dati diventano <see cref="UpdateCheckResult.Failed"/> con il motivo.
    /// </summary>
    public async Task<(UpdateCheckResult, StagedUpdate?)> CheckAndStageAsync(CancellationToken ct)
    {
        // No cloud counts as UpToDate, not Failed.
        if (!cloud.IsConfigured) return Done(UpdateCheckResult.UpToDate, "Cloud non configurato: aggiornamenti non controllati");
        try
        {
            var m = await cloud.GetLatestUpdateAsync(ct);
            if (m is null) return Done(UpdateCheckResult.UpToDate, "Nessun aggiornamento disponibile");
            if (string.IsNullOrWhiteSpace(options.Cloud.PublicKey))
                return Done(UpdateCheckResult.Failed, $"Aggiornamento {m.Version} rifiutato: chiave pubblica non impostata");
            if (!Verify(m)) return Done(UpdateCheckResult.Failed, $"Aggiornamento {m.Version} rifiutato: firma non valida");
            if (!Version.TryParse(m.Version, out var version))
                return Done(UpdateCheckResult.Failed, $"Aggiornamento rifiutato: versione non valida '{m.Version}'");
            if (version <= CurrentVersion)
                return Done(UpdateCheckResult.UpToDate, $"Nessun aggiornamento: la versione {CurrentVersion.ToString(3)} è la più recente");
            // Exact string match, so "1.6" and "1.6.0" are separate entries.
            if (ReadFailed().Contains(m.Version))
                return Done(UpdateCheckResult.UpToDate, $"Aggiornamento {m.Version} ignorato: la sua installazione è già fallita");

            Directory.CreateDirectory(options.UpdatesDirectory);
            var package = Path.Combine(options.UpdatesDirectory, "package.zip");
            var staging = Path.Combine(options.UpdatesDirectory, "staging");
            try
            {
                await cloud.DownloadUpdatePackageAsync(m.Sha256, package, m.Size, ct);
                string sha;
                await using (var s = File.OpenRead(package))
                    sha = Convert.ToHexString(await SHA256.HashDataAsync(s, ct));
                if (!sha.Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Done(UpdateCheckResult.Failed, $"Aggiornamento {m.Version} rifiutato: SHA-256 del pacchetto errato");
                // Removing the old staging folder keeps files from an earlier package out of the
                // new one.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                ZipFile.ExtractToDirectory(package, staging);
            }
            finally
            {
                // Runs on success, on a hash mismatch and on exceptions, so package.zip is not
                // left behind.
                File.Delete(package);
            }
            return Done(UpdateCheckResult.Staged, $"Aggiornamento {m.Version} pronto per l'installazione", new StagedUpdate(m, staging));
        }
        catch (Exception e) when (e is (HttpRequestException or IOException or InvalidDataException or JsonException
                                       or UnauthorizedAccessException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Reached only while ct is not cancelled, so a timeout becomes Failed while a
            // requested cancellation propagates.
            return Done(UpdateCheckResult.Failed, $"Controllo aggiornamenti non riuscito: {e.Message}");
        }
    }

    /// <summary>Segna una versione la cui installazione è fallita: non verrà più preparata.</summary>
    public void MarkFailed(string version)
    {
        var failed = ReadFailed();
        // Add is false for a version already listed, so the file is not rewritten.
        if (!failed.Add(version)) return;
        Directory.CreateDirectory(options.UpdatesDirectory);
        // Written to a .tmp file and moved over, so a reader sees either the old list or the new
        // one.
        File.WriteAllText(FailedFile + ".tmp", JsonSerializer.Serialize(failed, SignatureDatabase.Json));
        File.Move(FailedFile + ".tmp", FailedFile, overwrite: true);
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty set; malformed JSON throws JsonException, which
    /// CheckAndStageAsync turns into Failed.
    /// </summary>
    private HashSet<string> ReadFailed() => File.Exists(FailedFile)
        ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(FailedFile), SignatureDatabase.Json) ?? []
        : [];

    private bool Verify(SignedManifest m)
    {
        // Base64 text is never shorter than the bytes it decodes to, so this buffer always fits; n
        // is the real decoded length.
        var signature = new byte[(m.Signature ?? "").Length];
        // These bytes must match exactly what the signer signed; invariant culture keeps the
        // numbers culture-neutral.
        var data = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{m.Version}\n{m.Sha256}\n{m.Size}"));
        return Convert.TryFromBase64String(m.Signature ?? "", signature, out var n)
               && SignedData.Verify(options.Cloud.PublicKey, data, signature.AsSpan(0, n));
    }

    private (UpdateCheckResult, StagedUpdate?) Done(UpdateCheckResult result, string message, StagedUpdate? staged = null)
    {
        LastMessage = message;
        log.Log(result == UpdateCheckResult.Failed ? LogLevel.Warning : LogLevel.Information, "{Message}", message);
        return (result, staged);
    }
}
