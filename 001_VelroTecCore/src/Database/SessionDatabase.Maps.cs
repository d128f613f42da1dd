/*
 * Keeps per-track map data: saved track maps, named corners, map rotation and map offset. Maps are
 * matched to a track by case-insensitive name, while corners, rotations and offsets are keyed by
 * CornerKey. Every mutating method changes the in-memory file and then calls Save, which persists
 * it and raises Reloaded.
 */
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

// ------------------------------------------------------------------
// Maps. Other part of SessionDatabase because a map is stored beside
// everything else this class keeps.
// ------------------------------------------------------------------
public sealed partial class SessionDatabase
{
    /// <summary>Track names are matched the way the track list matches them: trimmed and folded.</summary>
    public static string CornerKey(string track)
    {
        var k = track.Trim().ToLowerInvariant();
        // A name that is blank after trimming maps to one fixed fallback key, so all such tracks
        // share it.
        return k.Length == 0 ? "sem pista" : k;
    }

    public List<TrackMap> MapsFor(string track) =>
        _f.Maps.Where(m => string.Equals(m.Track, track, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Saves a map, keeping every other one. A map without a name gets one, and one whose name
    /// is already taken by the same track is renamed rather than overwritten.
    /// </summary>
    public TrackMap SaveMap(TrackMap map)
    {
        // The stored map is the result of Copy, not the caller's instance, and that stored map is
        // what gets returned.
        var m = map.Copy();
        m.Name = m.Name.Trim();
        if (m.Name.Length == 0) m.Name = "Mapa";
        var stem = m.Name;
        // Skips the map's own Id, so saving it again keeps its name. Suffixes are built from the
        // stem: "Oval" taken gives "Oval 2", and if that is taken too, "Oval 3".
        for (var n = 2; _f.Maps.Any(x => x.Id != m.Id
            && string.Equals(x.Track, m.Track, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Name, m.Name, StringComparison.OrdinalIgnoreCase)); n++)
            m.Name = $"{stem} {n}";
        var at = _f.Maps.FindIndex(x => x.Id == m.Id);
        // Same Id replaces the map in place, keeping its position; otherwise it is appended.
        if (at >= 0) _f.Maps[at] = m; else _f.Maps.Add(m);
        Save();
        return m;
    }

    public void DeleteMap(Guid id)
    {
        _f.Maps.RemoveAll(m => m.Id == id);
        Save();
    }

    public TrackMap? DuplicateMap(Guid id)
    {
        var src = _f.Maps.FirstOrDefault(m => m.Id == id);
        if (src is null) return null;
        var copy = src.Copy();
        copy.Id = Guid.NewGuid();
        // SaveMap then resolves clashes, so a second duplicate becomes "Oval cópia 2".
        copy.Name += " cópia";
        return SaveMap(copy);
    }

    // ---------------------------------------------------------------- corners

    private int? NearestCorner(List<CornerLabel> list, double lat, double lon)
    {
        var here = new GpsSample(0, lat, lon, 0);
        int? best = null;
        var bestDist = double.MaxValue;
        for (var k = 0; k < list.Count; k++)
        {
            var d = Telemetry.Distance(new GpsSample(0, list[k].Lat, list[k].Lon, 0), here);
            // Only labels within 30 units of Telemetry.Distance count. On equal distances the
            // earlier index wins because the comparison is strict.
            if (d <= 30 && d < bestDist) { bestDist = d; best = k; }
        }
        return best;
    }

    public string? CornerName(string track, double lat, double lon) =>
        _f.Corners.GetValueOrDefault(CornerKey(track)) is { } list && NearestCorner(list, lat, lon) is { } k
            ? list[k].Name : null;

    public void RenameCorner(string track, double lat, double lon, string name)
    {
        var key = CornerKey(track);
        var list = _f.Corners.GetValueOrDefault(key)?.ToList() ?? [];
        // Renaming replaces the nearest label in range. A blank name only deletes it, and an
        // emptied list drops the track key.
        if (NearestCorner(list, lat, lon) is { } at) list.RemoveAt(at);
        if (name.Trim().Length > 0) list.Add(new CornerLabel(lat, lon, name.Trim()));
        if (list.Count == 0) _f.Corners.Remove(key); else _f.Corners[key] = list;
        Save();
    }

    // _______________________________________________________________ rotation

    public double MapRotation(string track) => _f.Rotations.GetValueOrDefault(CornerKey(track));

    public void SetMapRotation(string track, double degrees)
    {
        // Folds any angle into [0, 360): -90 becomes 270, and 720 becomes 0, which is removed
        // instead of stored.
        var d = ((degrees % 360) + 360) % 360;
        if (Math.Abs(d) < 0.001) _f.Rotations.Remove(CornerKey(track));
        else _f.Rotations[CornerKey(track)] = d;
        Save();
    }

    // ------------------------------------------------------------ offset

    public MapOffset MapOffsetFor(string track) =>
        _f.Offsets.GetValueOrDefault(CornerKey(track)) ?? new MapOffset(0, 0);

    public void SetMapOffset(string track, MapOffset o)
    {
        // Each axis is clamped to ±50. A zero result is removed, so MapOffsetFor's (0, 0) default
        // applies.
        var m = new MapOffset(Math.Clamp(o.East, -50, 50), Math.Clamp(o.North, -50, 50));
        var key = CornerKey(track);
        if (m.IsZero) _f.Offsets.Remove(key); else _f.Offsets[key] = m;
        Save();
    }
}
