using System.Text.Json;

namespace VelroTec.Core.Nuvem;

/// <summary>Fator do MFA da conta.</summary>
/// <param name="Status">"verified" indica fator ativo.</param>
public sealed record CloudFactor(string Id, string Name, string Status, string Type)
{
    /// <summary>
    /// Case-sensitive exact match, so "Verified" or a value with spaces counts as inactive.
    /// </summary>
    public bool Verified => Status == "verified";

    internal static List<CloudFactor> List(string json)
    {
        var list = new List<CloudFactor>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var f in doc.RootElement.EnumerateArray())
                list.Add(new CloudFactor(JsonGet.JStr(f, "id") ?? "", JsonGet.JStr(f, "nome") ?? "",
                    JsonGet.JStr(f, "status") ?? "", JsonGet.JStr(f, "tipo") ?? ""));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return list;
    }
}

/// <summary>Resposta do cadastro de um fator TOTP: id + totp (uri + secret + QR em SVG).</summary>
public sealed record TotpEnrollment(string FactorId, string QrSvg, string Secret, string Uri)
{
    internal static TotpEnrollment? FromJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            var id = JsonGet.JStr(r, "id");
            // A reply without an id or without a totp object is treated as no enrolment.
            if (id == null || !r.TryGetProperty("totp", out var totp)) return null;
            var qr = JsonGet.JStr(totp, "qr_code") ?? "";
            // Guarda só o SVG, a partir da marca <svg.
            var svgStart = qr.IndexOf("<svg", StringComparison.Ordinal);
            // A QR value with no <svg marker leaves QrSvg empty. The secret and the URI are still
            // returned.
            return new TotpEnrollment(id, svgStart >= 0 ? qr[svgStart..] : "",
                JsonGet.JStr(totp, "secret") ?? "", JsonGet.JStr(totp, "uri") ?? "");
        }
        catch (JsonException) { return null; }
    }
}
