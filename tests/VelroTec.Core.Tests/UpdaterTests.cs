/*
 * Tests the updater against a feed and installer served over HTTPS by a Kestrel server on
 * loopback. The constructor makes a self-signed certificate, InitializeAsync starts the server and
 * an HttpClient that trusts only that certificate, and Publish fills _served with the feed for a
 * given version. Atualizacao.Procurar must offer only newer versions from a well-formed feed, and
 * Atualizacao.Baixar must keep the installer only when size, SHA-256 and ECDSA signature all
 * match.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VelroTec.Core.Nuvem;

namespace VelroTec.Core.Tests;

/// <summary>A feed and an installer served over https on loopback, signed with a key pair made here.</summary>
public sealed class UpdaterTests : IAsyncLifetime
{
    readonly X509Certificate2 _cert;
    /// <summary>
    /// A P-256 key whose private half signs the installer and whose public half is what Baixar
    /// checks against.
    /// </summary>
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly byte[] _installer = RandomNumberGenerator.GetBytes(300_000);
    readonly Dictionary<string, byte[]> _served = [];
    /// <summary>
    /// The download folder, which must stay empty when a check fails.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("velro-atualizacao-").FullName;
    WebApplication _web = null!;
    HttpClient _http = null!;

    string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// The first URL Kestrel bound to; port 0 lets the system choose.
    /// </summary>
    string Base => _web.Urls.First();

    public UpdaterTests()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading from the PFX export gives a certificate that carries its private key for
        // Kestrel's TLS.
        _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public async Task InitializeAsync()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_cert)));
        _web = b.Build();
        // Each path is answered from _served, and an unknown path gets a 404.
        _web.Run(ctx => _served.TryGetValue(ctx.Request.Path, out var body)
            ? ctx.Response.Body.WriteAsync(body).AsTask() : Task.FromResult(ctx.Response.StatusCode = 404));
        await _web.StartAsync();
        // Only this certificate is trusted, so the download really goes over TLS to loopback.
        _http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == _cert.Thumbprint });
    }

    /// <summary>The feed announcing <paramref name="version"/>, with the installer's size, digest and signature.</summary>
    void Publish(string version, byte[] signedBytes, object size)
    {
        // size is an object so that a test can publish the size as text; the digest always covers
        // the real installer, while the signature covers signedBytes.
        _served["/instalador.exe"] = _installer;
        var arch = new Dictionary<string, object>
        {
            ["url"] = Base + "/instalador.exe", ["tamanho"] = size,
            ["sha256"] = Convert.ToHexString(SHA256.HashData(_installer)),
            ["assinatura"] = Convert.ToBase64String(_key.SignData(signedBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        };
        _served["/versoes.json"] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            { ["windows"] = new Dictionary<string, object> { ["versao"] = version, [Atualizacao.Arquitetura] = arch } });
    }

    [Theory]
    [InlineData("2.1.0", true)]
    [InlineData("2.0.0", false)]
    [InlineData("1.9.9", false)]
    public async Task OnlyANewerVersionIsOffered(string published, bool offered)
    {
        Publish(published, _installer, _installer.Length);
        var o = await Atualizacao.Procurar(_http, "2.0.0", Base + "/versoes.json");
        // With 2.0.0 installed, only 2.1.0 is offered; the same or an older version gives nothing.
        Assert.Equal(offered, o?.Versao == published);
    }

    [Fact]
    public async Task AFeedThatIsNotAnObjectOrGivesTheSizeAsTextOffersNothing()
    {
        Publish("2.1.0", _installer, _installer.Length.ToString());
        Assert.Null(await Atualizacao.Procurar(_http, "2.0.0", Base + "/versoes.json"));
        // A feed whose root is an array is rejected just as the text size was.
        _served["/versoes.json"] = "[]"u8.ToArray();
        Assert.Null(await Atualizacao.Procurar(_http, "2.0.0", Base + "/versoes.json"));
    }

    [Theory]
    [InlineData("ok")]
    [InlineData("tamanho")]
    [InlineData("adulterado")]
    [InlineData("outra chave")]
    public async Task DownloadIsKeptOnlyWhenSizeDigestAndSignatureMatch(string fault)
    {
        Publish("2.1.0", _installer, fault == "tamanho" ? _installer.Length + 1 : _installer.Length);
        var o = (await Atualizacao.Procurar(_http, "2.0.0", Base + "/versoes.json"))!;
        // Flipping the lowest bit of the last byte after Procurar makes the served installer
        // disagree with the published digest.
        if (fault == "adulterado") _served["/instalador.exe"] = [.. _installer[..^1], (byte)(_installer[^1] ^ 1)];
        var key = fault == "outra chave" ? Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()) : PublicKey;
        if (fault == "ok")
        {
            var kept = await Atualizacao.Baixar(_http, o, key, _dir);
            Assert.Equal(_installer, File.ReadAllBytes(kept));
            return;
        }
        // Each fault throws IOException and leaves no file in _dir.
        await Assert.ThrowsAsync<IOException>(() => Atualizacao.Baixar(_http, o, key, _dir));
        Assert.Empty(Directory.EnumerateFiles(_dir));
    }

    public async Task DisposeAsync()
    {
        _http?.Dispose();
        await _web.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}
