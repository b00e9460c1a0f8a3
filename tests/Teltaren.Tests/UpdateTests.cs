using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Teltaren.Core;
using Teltaren.Core.Cloud;
using Teltaren.Core.Signatures;
using Teltaren.Core.Updates;

namespace Teltaren.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("teltaren-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>Gateway finto: serve il manifest e il pacchetto senza rete.</summary>
    private sealed class FakeGateway(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    private static byte[] Package()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("Teltaren.Service.dll").Open()))
            w.Write("nuova versione");
        return ms.ToArray();
    }

    /// <summary>UpdateManager su un gateway che offre <paramref name="version"/>; <paramref name="spoil"/> guasta il caso.</summary>
    private (UpdateManager, TeltarenOptions) Manager(Func<Version, string> version, string spoil = "")
    {
        var options = new TeltarenOptions { DataDirectory = Path.Combine(_root, spoil) };
        options.Cloud.Enabled = true;
        options.Cloud.BaseUrl = "http://127.0.0.1:1/";
        options.Cloud.PublicKey = spoil == "nokey" ? "" : Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
        UpdateManager? manager = null;
        var package = Package();
        var gateway = new FakeGateway(req =>
        {
            if (spoil == "offline") return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            var sha = Convert.ToHexString(SHA256.HashData(package));
            var ver = version(manager!.CurrentVersion);
            if (req.RequestUri!.AbsolutePath.Contains("/updates/package/"))
                return new HttpResponseMessage { Content = new ByteArrayContent(package) };
            if (spoil == "sha") sha = new string('0', 64);
            var sig = _key.SignData(Encoding.UTF8.GetBytes($"{ver}\n{sha}\n{package.Length}"), HashAlgorithmName.SHA256);
            if (spoil == "signature") sig[3] ^= 1;
            var manifest = new SignedManifest(ver, sha, package.Length, Convert.ToBase64String(sig));
            return new HttpResponseMessage { Content = new StringContent(JsonSerializer.Serialize(manifest, SignatureDatabase.Json)) };
        });
        manager = new UpdateManager(new CloudClient(new HttpClient(gateway), options), options, NullLogger<UpdateManager>.Instance);
        return (manager, options);
    }

    private static string Newer(Version v) => $"{v.Major + 1}.0.0";

    [Fact]
    public async Task Signed_newer_package_is_verified_and_staged()
    {
        var (manager, _) = Manager(Newer);

        var (result, staged) = await manager.CheckAndStageAsync(CancellationToken.None);

        Assert.Equal(UpdateCheckResult.Staged, result);
        Assert.Equal(Newer(manager.CurrentVersion), staged!.Manifest.Version);
        Assert.Equal("nuova versione", File.ReadAllText(Path.Combine(staged.Directory, "Teltaren.Service.dll")));
        Assert.Contains(staged.Manifest.Version, manager.LastMessage);
    }

    [Theory]
    [InlineData("signature", UpdateCheckResult.Failed)]
    [InlineData("nokey", UpdateCheckResult.Failed)]
    [InlineData("sha", UpdateCheckResult.Failed)]
    [InlineData("offline", UpdateCheckResult.Failed)]
    [InlineData("current", UpdateCheckResult.UpToDate)]
    [InlineData("failed", UpdateCheckResult.UpToDate)]
    public async Task Refused_or_unneeded_update_is_not_staged(string spoil, UpdateCheckResult expected)
    {
        var (manager, options) = Manager(v => spoil == "current" ? v.ToString() : Newer(v), spoil);
        if (spoil == "failed")
        {
            manager.MarkFailed(Newer(manager.CurrentVersion));
            // il segno resta nella cartella degli aggiornamenti: vale anche dopo il riavvio
            (manager, _) = Manager(Newer, spoil);
        }

        var (result, staged) = await manager.CheckAndStageAsync(CancellationToken.None);

        Assert.Equal(expected, result);
        Assert.Null(staged);
        Assert.False(Directory.Exists(Path.Combine(options.UpdatesDirectory, "staging")));
        Assert.NotEmpty(manager.LastMessage);
    }
}
