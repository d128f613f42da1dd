using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

/// <summary>An annotation at the telemetry moment (GPS timestamp) of a lap.</summary>
public sealed record LapNote(Guid Id, int Lap, double Time,
                             string Channel, string Text = "") {
    public string ToJson() => new JObj()
        .Uuid("id", Id).Int("lap", Lap).Num("time", Time)
        .Str("channel", Channel).Str("text", Text).ToString();
    public static LapNote FromJson(JsonElement e) => new(
        JRead.Uuid(e, "id"), JRead.I(e, "lap"), JRead.D(e, "time"),
        JRead.S(e, "channel"), JRead.S(e, "text"));
}

/// <summary>The video of a session: the file path and the sync offset in seconds (null:
/// not synchronized).</summary>
public sealed record SessionVideo(string Path, double? Offset = null) {
    /// <summary>
    /// Offset is written only when set, so an unsynchronized video stores just its path.
    /// </summary>
    public string ToJson() => new JObj().Str("path", Path)
        .OptNum("offset", Offset).ToString();
    public static SessionVideo FromJson(JsonElement e) =>
        new(JRead.S(e, "path"), JRead.OptD(e, "offset"));
}

/// <summary>Display title and storage name of each top-level library field: driver,
/// championship, track and kart.</summary>
public static class DatabaseFieldText {
    /// <summary>
    /// Display titles are Portuguese while Raw gives the English names used as JSON keys; any value
    /// outside the first three maps to the kart entry.
    /// </summary>
    public static string Title(this DatabaseField f) => f switch {
        DatabaseField.Driver => "Piloto",
        DatabaseField.Championship => "Campeonato",
        DatabaseField.Track => "Pista",
        _ => "Categoria"
    };
    public static string Raw(this DatabaseField f) => f switch {
        DatabaseField.Driver => "driver",
        DatabaseField.Championship => "championship",
        DatabaseField.Track => "track",
        _ => "kart"
    };

    /// <summary>
    /// Fixed display order of the four fields.
    /// </summary>
    public static readonly DatabaseField[] All = {
        DatabaseField.Driver, DatabaseField.Championship,
        DatabaseField.Track, DatabaseField.Kart };
}

/// <summary>Metadata added by the owner to a session: driver, championship, notes
/// and session date/time.</summary>
public sealed class SessionTags {
    public string? Driver { get; set; }
    public string? Championship { get; set; }
    public string? Track { get; set; }
    public string? Kart { get; set; }
    public string? Notes { get; set; }
    /// <summary>Date and time of the session, as strings; null when not set.</summary>
    public string? Date { get; set; }
    public string? Time { get; set; }
    /// <summary>Lap numbers excluded from the session.</summary>
    public List<int>? ExcludedLaps { get; set; }
    /// <summary>Session best lap time and its lap number; null when not known.</summary>
    public long? BestLapMs { get; set; }
    public int? BestLapNumber { get; set; }
    /// <summary>Color per lap, keyed by lap; null when there is no color.</summary>
    public SortedDictionary<string, string>? LapColors { get; set; }
    /// <summary>Synchronized video associated with the session (null when there is none).</summary>
    public SessionVideo? Video { get; set; }
    /// <summary>Notes on the telemetry timeline (time in seconds).</summary>
    public List<LapNote>? Annotations { get; set; }
    /// <summary>
    /// Lists and the colour map get new containers, so edits to the copy's collections leave this
    /// instance alone; Video and the notes are records shared by reference.
    /// </summary>
    public SessionTags Copy() => new() {
        Driver = Driver, Championship = Championship, Track = Track, Kart = Kart,
        Notes = Notes, Date = Date, Time = Time,
        ExcludedLaps = ExcludedLaps?.ToList(),
        BestLapMs = BestLapMs, BestLapNumber = BestLapNumber,
        LapColors = LapColors == null
            ? null : new(LapColors, StringComparer.Ordinal),
        Video = Video,
        Annotations = Annotations?.ToList()
    };
    /// <summary>True when there is no field filled in.</summary>
    public bool IsEmpty => ToJson() == "{}";

    /// <summary>Value of a top-level field (driver, championship, track or kart).</summary>
    public string? this[DatabaseField f] {
        // Unlisted values fall through to Kart, the same default the setter uses.
        get => f switch {
            DatabaseField.Driver => Driver,
            DatabaseField.Championship => Championship,
            DatabaseField.Track => Track,
            _ => Kart
        };
        set {
            // Blank or whitespace-only input is stored as null, so a cleared field drops out of
            // the JSON.
            var v = value?.Trim(); if (string.IsNullOrEmpty(v)) v = null;
            switch (f) {
                case DatabaseField.Driver: Driver = v; break;
                case DatabaseField.Championship: Championship = v; break;
                case DatabaseField.Track: Track = v; break;
                // Any value other than the first three lands in Kart, matching the getter and the
                // Title and Raw fallbacks.
                default: Kart = v; break;
            }
        }
    }

    public string ToJson() => new JObj()
        .OptStr("driver", Driver).OptStr("championship", Championship)
        .OptStr("track", Track).OptStr("kart", Kart)
        .OptStr("notes", Notes).OptStr("date", Date).OptStr("time", Time)
        .OptRaw("excludedLaps", ExcludedLaps == null ? null : J.Ints(ExcludedLaps))
        .OptInt("bestLapMs", BestLapMs).OptInt("bestLapNumber", BestLapNumber)
        .OptRaw("lapColors", LapColors == null
            ? null : J.Map(LapColors.Select(p => new KeyValuePair<string, string>(
                p.Key, J.Str(p.Value)))))
        .OptRaw("video", Video?.ToJson())
        .OptRaw("annotations", Annotations == null
            ? null : J.Arr(Annotations.Select(a => a.ToJson())))
        .ToString();

    public static SessionTags FromJson(JsonElement e) {
        var t = new SessionTags {
            Driver = JRead.OptS(e, "driver"),
            Championship = JRead.OptS(e, "championship"),
            Track = JRead.OptS(e, "track"),
            Kart = JRead.OptS(e, "kart"),
            Notes = JRead.OptS(e, "notes"),
            Date = JRead.OptS(e, "date"),
            Time = JRead.OptS(e, "time"),
            ExcludedLaps = JRead.OptInts(e, "excludedLaps"),
            BestLapMs = JRead.Get(e, "bestLapMs") is { } bl ? (long)bl.GetDouble() : null,
            BestLapNumber = JRead.OptI(e, "bestLapNumber"),
            Video = JRead.Get(e, "video") is { } v
                ? SessionVideo.FromJson(v) : null
        };
        // Missing key leaves LapColors null; a null colour value loads as an empty string rather
        // than null.
        if (JRead.Has(e, "lapColors"))
            t.LapColors = new SortedDictionary<string, string>(
                JRead.Obj(e, "lapColors").ToDictionary(p => p.Item1, p => p.Item2.GetString() ?? ""),
                StringComparer.Ordinal);
        // Annotations stay null when absent, which ToJson then omits, so a round trip keeps the
        // key out.
        if (JRead.Has(e, "annotations"))
            t.Annotations = JRead.Arr(e, "annotations").Select(LapNote.FromJson).ToList();
        return t;
    }
}

/// <summary>Offset of the map relative to its georeferencing, east and north.</summary>
public sealed record MapOffset(double East = 0, double North = 0) {
    /// <summary>
    /// Exact comparison; a tiny nonzero drift counts as an offset.
    /// </summary>
    public bool IsZero => East == 0 && North == 0;
    public string ToJson() => new JObj().Num("east", East).Num("north", North).ToString();
    public static MapOffset FromJson(JsonElement e) =>
        new(JRead.D(e, "east"), JRead.D(e, "north"));
}
