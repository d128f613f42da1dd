using System.Globalization;
using System.Text.Json;
using VelroTec.Core.Formato;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

/// <summary>
/// Telemetry JSON shapes: a track map and a math channel.
/// </summary>
public static class TelemetryJson
{
    public static string ToJson(this TrackMap m) => new JObj()
        .Uuid("id", m.Id)
        .Str("track", m.Track)
        .Str("name", m.Name)
        .Str("source", m.Source)
        .Raw("points", J.Arr(m.Points.Select(p => new JObj()
            .Num("lat", p.Lat)
            .Num("lon", p.Lon)
            .ToString())))
        .Raw("sectors", J.Arr(m.Sectors.Select(s => new JObj()
            .Uuid("id", s.Id)
            .Str("name", s.Name)
            .Num("end", s.End)
            .ToString())))
        .ToString();

    public static TrackMap MapFromJson(JsonElement e) => new()
    {
        Id = JRead.Uuid(e, "id"),
        Track = JRead.ReqS(e, "track"),
        Name = JRead.S(e, "name"),
        Source = JRead.S(e, "source"),
        Points = JRead.Arr(e, "points").Select(p => new GeoPoint(
            JRead.D(p, "lat"), JRead.D(p, "lon"))).ToList(),
        Sectors = JRead.Arr(e, "sectors").Select(s => new TrackSector(
            JRead.S(s, "name"), JRead.D(s, "end")) { Id = JRead.Uuid(s, "id") }).ToList(),
    };

    public static string ToJson(this MathChannel m) => new JObj()
        .Str("name", m.Name).Str("formula", m.Formula).Str("unit", m.Unit)
        .Num("frequency", m.Frequency).Str("group", m.Group).Str("comment", m.Comment).ToString();

    public static MathChannel MathFromJson(JsonElement e) => new(
        JRead.ReqS(e, "name"), JRead.ReqS(e, "formula"), JRead.S(e, "unit"),
        JRead.OptD(e, "frequency") ?? 10,
        JRead.S(e, "group"), JRead.S(e, "comment"));
}

/// <summary>
/// A table's column layout: default widths, the floor a column may shrink to,
/// which one absorbs free space, and which columns may be hidden.
/// </summary>
public sealed record TableColumn(string Id, string Title, double Width,
    double MinWidth = 44, bool Flexible = false, bool Hideable = true);

/// <summary>
/// Which columns the user has hidden - a list of ids, so a column added later
/// shows until they hide it, while those they hid stay hidden.
/// </summary>
public static class HiddenColumns
{
    /// <summary>
    /// Empty entries are dropped, so "" and ",," decode to an empty set.
    /// </summary>
    public static HashSet<string> Decode(string raw) =>
        raw.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// Ordinal sorting makes the same set always encode to the same string.
    /// </summary>
    public static string Encode(IEnumerable<string> ids) =>
        string.Join(",", ids.OrderBy(x => x, StringComparer.Ordinal));
}

/// <summary>
/// A table's column widths - only what the user has set by dragging, read from
/// a JSON object {"column id": width}. A column they never touched keeps its
/// built-in width (Base).
/// </summary>
public sealed class ColumnWidths
{
    /// <summary>No column is set wider than this.</summary>
    public const double MaxWidth = 640;

    public SortedDictionary<string, double> Stored { get; } = new(StringComparer.Ordinal);

    public ColumnWidths(string raw)
    {
        // Malformed JSON, or a root that is not an object, leaves Stored empty. Values that are
        // not numbers are skipped, and a repeated key keeps its last value.
        try
        {
            if (raw.Trim().Length == 0) return;
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) Stored[p.Name] = p.Value.GetDouble();
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// An empty set writes "", which reads back as empty. Keys are JSON-escaped, and the invariant
    /// culture keeps a '.' as the decimal mark, so 120.5 never becomes "120,5".
    /// </summary>
    public string Raw => Stored.Count == 0
        ? "" : "{" + string.Join(",", Stored.Select(p =>
            JsonSerializer.Serialize(p.Key) + ":" + p.Value.ToString("0.###", CultureInfo.InvariantCulture))) + "}";

    public double Base(TableColumn c) => Stored.TryGetValue(c.Id, out var w) ? w : c.Width;

    /// <summary>
    /// The width each shown column is laid out at: its set width, or failing
    /// that its built-in width, with whatever free space is left handed to the
    /// flexible one.
    /// </summary>
    public Dictionary<string, double> Layout(IReadOnlyList<TableColumn> columns, double available, double leading)
    {
        // Duplicate column ids make ToDictionary throw.
        var w = columns.ToDictionary(c => c.Id, Base);
        var used = leading + w.Values.Sum();
        var flex = columns.FirstOrDefault(c => c.Flexible);
        // Only the first flexible column gets the free space. When the columns overflow, nothing
        // is shrunk.
        if (flex != null && used < available) w[flex.Id] += available - used;
        return w;
    }

    /// <summary>
    /// Clamped to [min, MaxWidth] and then rounded to a whole number. With min 44, a width of 20
    /// stores 44 and 700 stores 640.
    /// </summary>
    public void Set(string id, double width, double min) =>
        Stored[id] = Math.Round(Math.Min(MaxWidth, Math.Max(min, width)), MidpointRounding.AwayFromZero);

    /// <summary>Drag one dividing line so the column left of it becomes [wanted] wide.</summary>
    public void Resize(TableColumn c, double shownNow, double wanted) =>
        Set(c.Id, wanted - (shownNow - Base(c)), c.MinWidth);
}
