using System.Text.Json;
namespace VelroTec.Core.Analise;
/// <summary>Defensive JSON readers: invalid pieces fall back without discarding the surviving layout.</summary>
internal static class LayoutJson
{
    /// <summary>
    /// Missing or non-string values read as null rather than throwing.
    /// </summary>
    public static string? Str(this JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static Guid? Guid(this JsonElement e, string k) =>
        System.Guid.TryParse(e.Str(k), out var g) ? g : (Guid?)null;
}
