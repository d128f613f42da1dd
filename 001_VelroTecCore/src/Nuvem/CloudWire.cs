/*
 * Defines three records that bring cloud data into the app. A session and a network request are
 * decoded from the core's wire format by reading their fields in a fixed order. A user profile is
 * parsed from the server's JSON. CloudSession.From sends the token text and CloudCore.Now to the
 * core and returns null when the call fails. Profile fields that are missing or of the wrong JSON
 * kind fall back to defaults instead of failing.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Nuvem;

/// <summary>Sessão autenticada na nuvem.</summary>
public sealed record CloudSession(string Text, string UserId, string? Email, long ExpiresAt, bool Expiring)
{
    internal static CloudSession Read(WireReader r)
    {
        // The reads follow wire order: text, user id, optional email, expiry, then the expiring
        // flag. Swapping any two reads would misalign every field after them.
        var text = r.Str();
        var uid = r.Str();
        var email = r.OptStr();
        var expiresAt = r.I64();
        var expiring = r.Bool();
        return new CloudSession(text, uid, email, expiresAt, expiring);
    }

    /// <summary>Sessão válida ou <c>null</c> (inválida ou já expirada).</summary>
    public static CloudSession? From(string text)
    {
        try
        {
            // Read is passed as the reply decoder, and any NucleoException from the call becomes
            // null.
            return Nucleo.Nucleo.Call(Op.ContaSessao, w => { w.Str(text); w.I64(CloudCore.Now); }, Read);
        }
        catch (NucleoException)
        {
            return null;
        }
    }
}

/// <summary>Perfil e consumo do utilizador, lidos da resposta JSON do servidor.</summary>
public sealed record CloudProfile(
    string? Email, string? Name, string Role, string Plan, string? PlanUntil,
    long Records, long Files, long Bytes)
{
    public bool IsAdmin => Role == "admin";
    public string PlanLabel => Plan == "pro" ? "Pro" : "Grátis";
    public long? LimitBytes { get; init; }
    public bool? SecondFactor { get; init; }
    public Dictionary<string, string>? Config { get; init; }

    /// <summary>
    /// For example, 250 bytes against a limit of 1000 gives 0.25. A missing or non-positive limit
    /// gives null, so there is never a division by zero.
    /// </summary>
    public double? UsedFraction => LimitBytes is { } l && l > 0 ? (double)Bytes / l : null;

    /// <summary>Lê a resposta JSON do servidor.</summary>
    public static CloudProfile? FromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A reply that is not an object, such as null for an empty body, is no profile.
            if (root.ValueKind != JsonValueKind.Object) return null;
            Dictionary<string, string>? config = null;
            // Only string-valued entries are kept, and numbers or nested objects are dropped. If a
            // key repeats, the last value wins through the indexer.
            if (root.TryGetProperty("config", out var conf) && conf.ValueKind == JsonValueKind.Object)
            {
                config = new Dictionary<string, string>();
                foreach (var p in conf.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) config[p.Name] = p.Value.GetString()!;
            }
            // A missing role or plan defaults to "usuario" or "gratis", so IsAdmin is false and
            // PlanLabel is "Grátis".
            return new CloudProfile(
                Str(root, "email"), Str(root, "nome"), Str(root, "papel") ?? "usuario", Str(root, "plano") ?? "gratis",
                Str(root, "plano_ate"), LongOf(root, "registros"), LongOf(root, "arquivos"), LongOf(root, "bytes"))
            {
                LimitBytes = root.TryGetProperty("limite_bytes", out var lb) && lb.ValueKind == JsonValueKind.Number
                    ? lb.GetInt64() : null,
                SecondFactor = root.TryGetProperty("segunda_etapa", out var s)
                    && s.ValueKind is JsonValueKind.True or JsonValueKind.False ? s.GetBoolean() : null,
                Config = config,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement root, string k) =>
        root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A counter that is absent or not a number counts as 0.
    /// </summary>
    private static long LongOf(JsonElement root, string k) =>
        root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
}

/// <summary>Pedido de rede a executar.</summary>
public sealed record CloudRequest(string Method, string Url, List<(string Name, string Value)> Headers,
    byte[] Body, uint Timeout)
{
    internal static CloudRequest Read(WireReader r)
    {
        var method = r.Str();
        var url = r.Str();
        // The header count comes before the name/value pairs.
        var n = r.Count();
        var headers = new List<(string, string)>(n);
        for (var i = 0; i < n; i++) headers.Add((r.Str(), r.Str()));
        // C# evaluates arguments left to right, so the body is read before the timeout, which
        // matches the wire order.
        return new CloudRequest(method, url, headers, r.Bytes(), r.U32());
    }
}
