/*
 * Builds compact JSON text by hand and reads parsed JSON leniently. JObj stores each field as an
 * already-serialized fragment in a sorted map, and ToString joins them in key order, so the same
 * fields always give the same text whatever order they were added in. J supplies the scalar
 * encoders (escaped strings, numbers, UTC dates, uppercase GUIDs, raw arrays) that JObj and Map
 * rely on, and returns cloned roots from Parse. JRead adds extension getters on JsonElement that
 * turn a missing, null or wrongly typed property into a default instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelroTec.Core.Formato;

/// <summary>Construtor canônico de JSON: chaves em ordem ordinal, valores já serializados.</summary>
public sealed class JObj
{
    /// <summary>
    /// The ordinal comparer orders keys by UTF-16 code unit, so "Z" sorts before "a". Setting a key
    /// again replaces its earlier value.
    /// </summary>
    private readonly SortedDictionary<string, string> _f = new(StringComparer.Ordinal);
    /// <summary>
    /// The fragment is stored verbatim without validation, so the caller must pass well-formed
    /// JSON.
    /// </summary>
    public JObj Raw(string k, string json) { _f[k] = json; return this; }
    public JObj OptRaw(string k, string? json) { if (json != null) _f[k] = json; return this; }
    public JObj Str(string k, string v) => Raw(k, J.Str(v));
    public JObj OptStr(string k, string? v) => v != null ? Str(k, v) : this;
    public JObj Num(string k, double v) => Raw(k, J.Num(v));
    public JObj OptNum(string k, double? v) => v is { } x ? Num(k, x) : this;
    public JObj Int(string k, long v) => Raw(k, v.ToString(CultureInfo.InvariantCulture));
    public JObj OptInt(string k, long? v) => v is { } x ? Int(k, x) : this;
    public JObj Bool(string k, bool v) => Raw(k, v ? "true" : "false");
    public JObj OptBool(string k, bool? v) => v is { } x ? Bool(k, x) : this;
    public JObj Date(string k, DateTime v) => Raw(k, J.Date(v));
    public JObj OptDate(string k, DateTime? v) => v is { } x ? Date(k, x) : this;
    public JObj Uuid(string k, Guid v) => Str(k, J.Uuid(v));
    public override string ToString()
    {
        var sb = new StringBuilder("{"); bool primeiro = true;
        foreach (var (k, v) in _f)
        { if (!primeiro) sb.Append(','); primeiro = false; sb.Append(J.Str(k)).Append(':').Append(v); }
        return sb.Append('}').ToString();
    }
}

public static class J
{
    public static string Str(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
            }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// NaN and infinities are written as 0. Whole values below 1e15 in magnitude print without a
    /// fraction, so 3.0 gives "3". Other values use the round-trip format with a lowercase
    /// exponent, so 1e20 gives "1e+20".
    /// </summary>
    public static string Num(double v) => !double.IsFinite(v) ? "0"
        : v == Math.Floor(v) && Math.Abs(v) < 1e15 ? ((long)v).ToString(CultureInfo.InvariantCulture)
        : v.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");

    /// <summary>yyyy-MM-ddTHH:mm:ssZ normalizando para UTC.</summary>
    public static string Date(DateTime v) => Str(v.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

    /// <summary>
    /// "D" gives the 36-character hyphenated form, which is then uppercased.
    /// </summary>
    public static string Uuid(Guid g) => g.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Items are joined as they are, so each one must already be JSON.
    /// </summary>
    public static string Arr(IEnumerable<string> items) => "[" + string.Join(",", items) + "]";
    public static string Ints(IEnumerable<int> v) => Arr(v.Select(x => x.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Objeto a partir de {chave, json já montado}. Chave repetida fica com o último valor.</summary>
    public static string Map(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        // Going through JObj sorts the keys and lets a later duplicate overwrite an earlier one.
        var m = new JObj();
        foreach (var (k, v) in pairs) m.Raw(k, v);
        return m.ToString();
    }
    public static JsonElement Parse(string json)
    {
        // The document is disposed when the method returns. Clone gives an element that stays
        // valid after that.
        using var d = JsonDocument.Parse(json);
        // retorna uma cópia livre de dispose
        return d.RootElement.Clone();
    }
    public static JsonElement Parse(byte[] json)
    {
        using var d = JsonDocument.Parse(json);
        return d.RootElement.Clone();
    }
}

/// <summary>Leitores tolerantes: chave ausente/null ou de tipo diferente vira o default.</summary>
public static class JRead
{
    /// <summary>
    /// Both Has and Get return false or null when e is not an object, instead of letting
    /// TryGetProperty throw.
    /// </summary>
    public static bool Has(this JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null;
    public static JsonElement? Get(this JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
    public static string? OptS(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    public static string S(this JsonElement e, string k) => e.OptS(k) ?? "";
    public static string ReqS(this JsonElement e, string k) => e.OptS(k) ?? throw new FormatException($"falta o campo {k}");
    public static double? OptD(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;
    public static double D(this JsonElement e, string k) => e.OptD(k) ?? 0.0;
    /// <summary>
    /// The number is read as a double and cast, so any fractional part is truncated toward zero:
    /// 2.9 gives 2.
    /// </summary>
    public static int? OptI(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Number } v ? (int)v.GetDouble() : null;
    public static int I(this JsonElement e, string k) => e.OptI(k) ?? 0;
    public static long L(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Number } v ? (long)v.GetDouble() : 0L;
    public static bool? OptB(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;
    public static bool B(this JsonElement e, string k) => e.OptB(k) ?? false;
    /// <summary>
    /// A string with no offset is taken as UTC, and the result is always a UTC DateTime. Unparsable
    /// text gives null.
    /// </summary>
    public static DateTime? OptDate(this JsonElement e, string k) =>
        e.OptS(k) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : null;
    /// <summary>
    /// A missing or unparsable value yields a new random Guid, so two reads of the same absent
    /// field differ.
    /// </summary>
    public static Guid Uuid(this JsonElement e, string k) => Guid.TryParse(e.OptS(k), out var g) ? g : Guid.NewGuid();
    public static IEnumerable<JsonElement> Arr(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    /// <summary>
    /// Each element goes through GetDouble, which throws if the array holds anything other than
    /// numbers.
    /// </summary>
    public static List<int>? OptInts(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray().Select(x => (int)x.GetDouble()).ToList() : null;
    public static IEnumerable<(string Chave, JsonElement Valor)> Obj(this JsonElement e, string k) => e.Get(k) is { ValueKind: JsonValueKind.Object } v ? v.EnumerateObject().Select(p => (p.Name, p.Value)) : Enumerable.Empty<(string, JsonElement)>();
}
