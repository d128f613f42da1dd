/*
 * Saves and restores the state of an open analysis as JSON: loaded sessions, selected, reference
 * and ignored laps, per-lap colors, map, time range and cursor. Json writes every list, and writes
 * the range only when one is set. From reads JSON back without trusting it: malformed entries are
 * dropped one by one, and it returns null only for blank input or a parse or type error. Key gives
 * the storage key, which is tied to the folder's last path segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Analise;

public sealed record SavedAnalysis(List<string> Sessions, List<LapKey> Selected, LapKey? Reference,
    Dictionary<LapKey, int> Colors, Guid? Map, (double, double)? Range, double? Cursor, List<LapKey> Ignored)
{
    /// <summary>
    /// The key uses the folder's last segment after trailing slashes are trimmed, so "/data/kart/"
    /// and "/data/kart" both give "analiseAberta.kart".
    /// </summary>
    public static string Key(string folder) {
        return "analiseAberta." + Path.GetFileName(folder.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// A lap is written as an object {"s":…, "n":…}. From reads this same shape back through K.
    /// </summary>
    static string Lap(LapKey k) {
        return new JObj().Int("s", k.S).Int("n", k.N).ToString();
    }

    public string Json() {
        JObj j = new JObj()
            .Raw("sessions", J.Arr(Sessions.Select(J.Str)))
            .Raw("selected", J.Arr(Selected.Select(Lap)))
            .OptRaw("reference", Reference is { } r ? Lap(r) : null)
            .Raw("colors",
                J.Arr(Colors.Select(p => new JObj().Int("s", p.Key.S).Int("n", p.Key.N).Int("color", p.Value)
                    .ToString())))
            .OptStr("map", Map is { } g ? J.Uuid(g) : null)
            .OptNum("cursor", Cursor)
            .Raw("ignored", J.Arr(Ignored.Select(Lap)));
        // Range is written as a two-number array [start, end]. From keeps it only if it has
        // exactly two numbers and start is less than end.
        if (Range is { } rg)
            j.Raw("range", J.Arr(new[] { J.Num(rg.Item1), J.Num(rg.Item2) }));
        return j.ToString();
    }

    public static SavedAnalysis? From(string json) {
        // Returns null unless the element is an object whose "s" and "n" both fit in an Int32.
        // Callers drop those nulls, so one bad lap does not reject the whole document.
        static LapKey? K(JsonElement x) {
            return x.ValueKind == JsonValueKind.Object && x.TryGetProperty("s", out JsonElement sp) &&
                   x.TryGetProperty("n", out JsonElement np) && sp.TryGetInt32(out int sv) &&
                   np.TryGetInt32(out int nv)
                ? new LapKey(sv, nv)
                : null;
        }

        // Blank or whitespace input means nothing was saved. It returns null before any parsing.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try {
            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that is not an object makes TryGetProperty throw InvalidOperationException.
            // The catch below turns that into null.
            JsonElement v = doc.RootElement;
            // A key that is missing or not an array gives an empty list. ToList copies the
            // elements out while the document is still open.
            List<JsonElement> Arr(string key) {
                return v.TryGetProperty(key, out JsonElement x) && x.ValueKind == JsonValueKind.Array
                    ? x.EnumerateArray().ToList()
                    : [];
            }

            // Entries without valid s, n and integer color are skipped. With duplicate laps the
            // first color wins, because TryAdd ignores later ones.
            Dictionary<LapKey, int> colors = new();
            foreach (JsonElement c in Arr("colors"))
                if (K(c) is { } k && c.TryGetProperty("color", out JsonElement co) && co.TryGetInt32(out int n))
                    colors.TryAdd(k, n);
            List<double> range = Arr("range")
                .Where(x => x.ValueKind == JsonValueKind.Number)
                .Select(x => x.GetDouble())
                .ToList();
            // Every value is copied into plain .NET types here, before the using disposes the
            // JsonDocument. A "map" that is not a string or null makes GetString throw
            // InvalidOperationException, which is caught below.
            return new SavedAnalysis(
                Arr("sessions").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList(),
                Arr("selected").Select(K).OfType<LapKey>().ToList(),
                v.TryGetProperty("reference", out JsonElement rp) ? K(rp) : null,
                colors,
                v.TryGetProperty("map", out JsonElement m) && Guid.TryParse(m.GetString(), out Guid g) ? g : null,
                range.Count == 2 && range[0] < range[1] ? (range[0], range[1]) : null,
                v.TryGetProperty("cursor", out JsonElement c2) && c2.ValueKind == JsonValueKind.Number
                    ? c2.GetDouble()
                    : null,
                Arr("ignored").Select(K).OfType<LapKey>().ToList());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) {
            // A parse error or a wrong-kind access rejects the whole saved analysis, not just one
            // field.
            return null;
        }
    }
}
