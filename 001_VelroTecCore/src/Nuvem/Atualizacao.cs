using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelroTec.Core.Nuvem;

/// <summary>
/// One published version: where the installer is, how big, its digest and its signature.
/// Every field comes from the feed.
/// </summary>
public sealed record Oferta(string Versao, string Url, long Tamanho, string Sha256, string Assinatura, string? Notas);

/// <summary>
/// In-app updating: reads the version feed and, if there is a newer version, downloads the
/// installer. The installer is checked against the declared length and SHA-256 and against an
/// ECDSA signature with the given public key before it is kept.
/// </summary>
public static class Atualizacao
{
    /// <summary>
    /// Where the windows feed lives.
    /// </summary>
    public const string EnderecoPadrao = "https://downloads.updates.example/versoes.json";

    /// <summary>
    /// The silent switches: no wizard, no message boxes, no restart, and the running app closed.
    /// </summary>
    public const string ArgumentosInstalador = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

    /// <summary>Which architecture's installer to take.</summary>
    public static string Arquitetura =>
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// Reads the feed for *this* system. Returns <c>null</c> when there is nothing to offer: the
    /// channel has no record of this architecture, or its version is not above the one running.
    /// </summary>
    public static Oferta? Ler(string json, string versaoAtual, string arquitetura)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // The version is compared before the architecture record is read, so an old version
            // returns null without checking the rest.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("windows", out JsonElement w) || w.ValueKind != JsonValueKind.Object) return null;
            string? versao = Str(w, "versao");
            if (versao is null || !AppConfig.OlderThan(versaoAtual, versao)) return null;

            if (!w.TryGetProperty(arquitetura, out JsonElement b) || b.ValueKind != JsonValueKind.Object) return null;
            string? url = Str(b, "url"), sha = Str(b, "sha256")?.ToLowerInvariant(), assinatura = Str(b, "assinatura");
            // A missing or non-integer size becomes 0, which the next check turns into no offer.
            long tamanho = b.TryGetProperty("tamanho", out JsonElement t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out long n) ? n : 0;
            if (url is null || sha is null || assinatura is null || tamanho <= 0) return null;
            // Only absolute https addresses are offered; http, file and relative addresses are
            // refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            // The digest is lower-cased above, so it must be exactly 64 hex digits to match the
            // lower-case hash computed in Confere.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
            return new Oferta(versao, url, tamanho, sha, assinatura, Str(w, "notas"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Whether a downloaded installer is the one the feed declared <b>and</b> signed: its length
    /// and SHA-256 against the declared values, then its ECDSA P-256 signature (SHA-256, DER
    /// encoded) against the given public key.
    /// </summary>
    public static bool Confere(Stream arquivo, Oferta o, string chavePublica)
    {
        try
        {
            // Length is checked first so a wrong-size file is refused without hashing it.
            if (arquivo.Length != o.Tamanho) return false;

            // The stream is rewound before each read because hashing leaves it at the end.
            arquivo.Position = 0;
            string sha = Convert.ToHexString(SHA256.HashData(arquivo)).ToLowerInvariant();
            // Both sides are lower-case hex of equal length, so a byte comparison is the same as a
            // digest comparison.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(sha), Encoding.ASCII.GetBytes(o.Sha256)))
                return false;

            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chavePublica.Trim()), out _);
            // Any curve other than a 256-bit one is refused even if the key imports.
            if (ecdsa.KeySize != 256) return false;

            arquivo.Position = 0;
            return ecdsa.VerifyData(arquivo, Convert.FromBase64String(o.Assinatura), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // A key that will not import and a signature that is malformed are the same no.
            return false;
        }
    }

    /// <summary>
    /// Asks the cloud for the offer. <c>null</c> when there is no update, when the feed cannot be
    /// reached, or when it does not answer successfully.
    /// </summary>
    public static async Task<Oferta?> Procurar(System.Net.Http.HttpClient http, string versaoAtual, string? endereco = null, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage r = await http.GetAsync(endereco ?? EnderecoPadrao, ct);
            // Any non-success status is treated as having no update.
            if (!r.IsSuccessStatusCode) return null;
            string json = await r.Content.ReadAsStringAsync(ct);
            return Ler(json, versaoAtual, Arquitetura);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { return null; }
    }

    /// <param name="chavePublica">The public key the installer's signature is checked against.</param>
    /// <summary>
    /// Downloads the installer from the offer's address into <paramref name="pasta"/> and checks it.
    /// A file that will not prove out is deleted and an <see cref="IOException"/> is thrown.
    /// </summary>
    public static async Task<string> Baixar(System.Net.Http.HttpClient http, Oferta o, string chavePublica, string pasta,
        IProgress<double>? progresso = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(pasta);
        // Earlier installers and leftover partial files are removed first, so only one download
        // lives in the folder.
        foreach (string velho in Directory.EnumerateFiles(pasta, "VelroTec-Setup-*"))
            TryDelete(velho);
        // The version is filtered to letters, digits and dots; for example "1.2/../x" becomes
        // "1.2..x".
        string final = Path.Combine(pasta, $"VelroTec-Setup-{Seguro(o.Versao)}-{Arquitetura}.exe");
        string parcial = final + ".parcial";

        using (HttpResponseMessage r = await http.GetAsync(o.Url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            await using Stream de = await r.Content.ReadAsStreamAsync(ct);
            await using FileStream para = File.Create(parcial);
            byte[] buf = new byte[81920];
            long total = 0;
            int n;
            while ((n = await de.ReadAsync(buf, ct)) > 0)
            {
                total += n;
                // The download stops as soon as it passes the declared size, so a longer body
                // never fills the disk.
                if (total > o.Tamanho) throw new IOException("O instalador baixado é maior que o anunciado.");
                await para.WriteAsync(buf.AsMemory(0, n), ct);
                // The declared size is above 0 here, so the progress division cannot be by zero.
                progresso?.Report((double)total / o.Tamanho);
            }
        }

        bool ok;
        await using (FileStream p = File.OpenRead(parcial))
        {
            // The file is checked from disk after the writer is closed, so every byte written is
            // what gets hashed.
            ok = Confere(p, o, chavePublica);
        }
        if (!ok)
        {
            TryDelete(parcial);
            throw new IOException("O instalador baixado não confere com a assinatura do VelroTec.");
        }
        // The final name is only used after verification; until then the file keeps the .parcial
        // suffix.
        File.Move(parcial, final, overwrite: true);
        return final;
    }

    /// <summary>
    /// An empty string counts as absent, the same as a missing or non-string property.
    /// </summary>
    private static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() is { Length: > 0 } s ? s : null : null;

    /// <summary>A version is a file name and cannot carry a separator.</summary>
    private static string Seguro(string v) => new(v.Where(c => char.IsAsciiLetterOrDigit(c) || c == '.').ToArray());

    private static void TryDelete(string p)
    {
        try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
