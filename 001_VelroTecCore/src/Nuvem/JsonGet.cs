/*
 * Reads a named property, giving null, zero or false when the element is not an object, the key is
 * absent or the value is of another kind.
 */
using System.Text.Json;

namespace VelroTec.Core.Nuvem;

/// <summary>Read-only helpers over <see cref="JsonElement"/> shared by the cloud clients.</summary>
internal static class JsonGet
{
    public static string? JStr(this JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// A number with a fraction or beyond the long range makes GetInt64 throw rather than return
    /// zero.
    /// </summary>
    public static long JLong(this JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0L;

    public static bool JBool(this JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}
