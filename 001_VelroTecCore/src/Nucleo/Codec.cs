/*
 * Extension methods that encode telemetry values to the wire and decode them back, writing fields
 * one after another with no tags, so a writer and its matching reader must keep exactly the same
 * field order. Collections carry a count prefix, and GPS samples travel as parallel columns
 * instead of one record per sample. Readers that find columns of different lengths throw
 * WireMalformedException.
 */
using System.Collections.Generic;
using System.Linq;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Nucleo;

/// Codecs da telemetria por cima do <see cref="WireWriter"/>/<see cref="WireReader"/>.
public static class Codec
{
    public static void Lap(this WireWriter w, XrkLap l)
    {
        w.I64(l.Number);
        w.F64(l.Start);
        w.F64(l.End);
        // The reader maps 0 to Out, 2 to In and any other byte to Timed, so these codes must stay
        // paired with the Lap reader below.
        w.U8(l.Kind switch { LapKind.Out => 0, LapKind.Timed => 1, _ => 2 });
    }

    /// <summary>
    /// Writes the count first, so the reader knows how many laps follow.
    /// </summary>
    public static void Laps(this WireWriter w, IReadOnlyCollection<XrkLap> v)
    {
        w.Count(v.Count);
        foreach (var l in v) Lap(w, l);
    }

    public static void Channel(this WireWriter w, TelemetryChannel c)
    {
        // Channel reads these six fields back in this order and passes them straight to the
        // constructor by position, so the constructor's parameter order must match.
        w.Str(c.Id);
        w.Str(c.Name);
        w.Str(c.Unit);
        w.F64s(c.Times);
        w.F64s(c.Values);
        w.Bool(c.Stepped);
    }

    public static void Channels(this WireWriter w, IReadOnlyCollection<TelemetryChannel> v)
    {
        w.Count(v.Count);
        foreach (var c in v) Channel(w, c);
    }

    /// 9 arrays paralelos.
    public static void Gps(this WireWriter w, IReadOnlyList<GpsSample> g)
    {
        // Each column also carries its own length from F64s, so n appears ten times, and the
        // reader checks that they all agree.
        w.Count(g.Count);
        w.F64s(g.Select(x => x.T).ToArray());
        w.F64s(g.Select(x => x.Lat).ToArray());
        w.F64s(g.Select(x => x.Lon).ToArray());
        w.F64s(g.Select(x => x.Speed).ToArray());
        w.F64s(g.Select(x => x.Altitude).ToArray());
        // Satellites is widened to double for the column, and the reader truncates it back with
        // (int), so 7 becomes 7.0 and then 7 again.
        w.F64s(g.Select(x => (double)x.Satellites).ToArray());
        w.F64s(g.Select(x => x.PosAccuracy).ToArray());
        w.F64s(g.Select(x => x.SpeedAccuracy).ToArray());
        // Course is nullable, so it uses the mask-plus-values column instead of a plain one.
        w.OptF64s(g.Select(x => x.Course).ToArray());
    }

    public static void Session(this WireWriter w, XrkSession s)
    {
        w.Str(s.Driver);
        w.Str(s.Track);
        w.Str(s.Vehicle);
        w.Str(s.Championship);
        w.Str(s.Date);
        w.Str(s.Time);
        // Laps, channels and GPS follow the six strings in the same order that Session reads them.
        Laps(w, s.Laps);
        Channels(w, s.Channels);
        Gps(w, s.Gps);
    }

    public static XrkLap Lap(this WireReader r)
        => new(r.Int(), r.F64(), r.F64(), r.U8() switch { 0 => LapKind.Out, 2 => LapKind.In, _ => LapKind.Timed });

    public static List<XrkLap> Laps(this WireReader r) => r.List(Lap);

    public static TelemetryChannel Channel(this WireReader r)
        => new(r.Str(), r.Str(), r.Str(), r.F64s(), r.F64s(), r.Bool());

    public static List<TelemetryChannel> Channels(this WireReader r) => r.List(Channel);

    public static List<GpsSample> Gps(this WireReader r)
    {
        var n = r.Count();
        var t = r.F64s(); var lat = r.F64s(); var lon = r.F64s(); var spd = r.F64s();
        var alt = r.F64s(); var sat = r.F64s(); var pos = r.F64s(); var spa = r.F64s();
        var cou = r.OptF64s();
        // For example, with n = 3 and a lat column of length 2 this throws before any sample is
        // built.
        if (new[] { t, lat, lon, spd, alt, sat, pos, spa }.Any(a => a.Length != n) || cou.Length != n)
            throw new WireMalformedException(); // shape de coluna quebrado no fio é erro, não ausência
        var g = new List<GpsSample>(n);
        for (var i = 0; i < n; i++)
            g.Add(new GpsSample(t[i], lat[i], lon[i], spd[i])
            {
                Altitude = alt[i], Satellites = (int)sat[i], PosAccuracy = pos[i], SpeedAccuracy = spa[i],
                Course = cou[i]
            });
        return g;
    }

    /// <summary>
    /// C# evaluates object initializers in textual order, so these reads consume the stream in the
    /// same order that the Session writer produced it.
    /// </summary>
    public static XrkSession Session(this WireReader r) => new()
    {
        Driver = r.Str(), Track = r.Str(), Vehicle = r.Str(), Championship = r.Str(),
        Date = r.Str(), Time = r.Str(), Laps = r.Laps(), Channels = r.Channels(), Gps = r.Gps()
    };

    public static void Trace(this WireWriter w, LapTrace t)
    {
        // The lap header comes before the four arrays, and the Trace reader expects it in that
        // position.
        w.Lap(t.Lap);
        w.F64s(t.Distance);
        w.F64s(t.Time);
        w.F64s(t.X);
        w.F64s(t.Y);
    }

    public static void Traces(this WireWriter w, IReadOnlyCollection<LapTrace> v)
    {
        w.Count(v.Count);
        foreach (var t in v) w.Trace(t);
    }

    public static void Gate(this WireWriter w, TrackGate g)
    {
        // The reader rebuilds the gate through TrackGate.Unit with these six values in this order.
        w.F64(g.X); w.F64(g.Y); w.F64(g.Dx); w.F64(g.Dy); w.F64(g.HalfWidth); w.F64(g.Station);
    }

    public static void Shift(this WireWriter w, Shift s)
    {
        w.F64(s.Dx);
        w.F64(s.Dy);
    }

    public static void Aligner(this WireWriter w, LapAligner a)
    {
        // The layout is the line trace, then the gate count with each gate, then the apex array.
        w.Trace(a.Line);
        w.Count(a.Gates.Count);
        foreach (var g in a.Gates) w.Gate(g);
        w.F64s(a.Apexes);
    }

    public static void OptGps(this WireWriter w, IReadOnlyList<GpsSample>? g)
    {
        // A presence byte of 1 is followed by the full GPS column set, and 0 stands alone.
        w.U8((byte)(g is null ? 0 : 1));
        if (g is not null) w.Gps(g);
    }

    /// A análise: GPS da sessão, origem opcional, voltas, números das voltas com traçado e os traçados.
    public static void Analysis(this WireWriter w, AnalysisData d)
    {
        w.Gps(d.Session.Gps);
        if (d.Origin is { } o)
        {
            w.U8(1);
            // A present origin is encoded as a one-sample GPS column set after a presence byte.
            w.Gps(new[] { o });
        }
        else w.U8(0);
        w.Laps(d.Session.Laps);
        var nums = d.Traces.Keys.OrderBy(k => k).ToList(); // números na ordem de chave
        w.Count(nums.Count);
        foreach (var n in nums) w.I64(n);
        // Traces follow the order of d.Laps, restricted to laps that have an entry in d.Traces.
        // Laps without a trace are skipped.
        w.Traces(d.Laps.Where(l => d.Traces.ContainsKey(l.Number)).Select(l => d.Traces[l.Number]).ToList());
    }

    public static LapTrace Trace(this WireReader r)
    {
        var lap = r.Lap();
        var dist = r.F64s();
        var time = r.F64s();
        var x = r.F64s();
        var y = r.F64s();
        return new(lap, dist, time, x, y);
    }

    public static List<LapTrace> Traces(this WireReader r) => r.List(Trace);

    /// <summary>
    /// A false flag yields null and consumes no further bytes.
    /// </summary>
    public static LapTrace? OptTrace(this WireReader r) => r.Bool() ? r.Trace() : null;

    public static TrackGate Gate(this WireReader r)
        => TrackGate.Unit(r.F64(), r.F64(), r.F64(), r.F64(), r.F64(), r.F64());

    public static Shift Shift(this WireReader r) => new(r.F64(), r.F64());

    public static List<TrackCorner> Corners(this WireReader r)
        => r.List(x => new TrackCorner(x.Int(), x.F64(), x.F64(), x.F64(), x.Bool()));

    public static void Maths(this WireWriter w, IReadOnlyCollection<MathChannel> v)
    {
        w.Count(v.Count);
        foreach (var x in v)
        {
            // Each math channel is written inline as six fields: name, formula, unit, frequency,
            // group and comment.
            w.Str(x.Name);
            w.Str(x.Formula);
            w.Str(x.Unit);
            w.F64(x.Frequency);
            w.Str(x.Group);
            w.Str(x.Comment);
        }
    }

    public static void SplitLaps(this WireWriter w, IReadOnlyCollection<SplitReport.Lap> v)
    {
        w.Count(v.Count);
        foreach (var l in v)
        {
            w.I64(l.Number);
            w.F64(l.Time);
            // Splits is optional, so a presence byte of 1 precedes the array, and 0 stands alone.
            if (l.Splits is { } s) { w.U8(1); w.F64s(s); }
            else w.U8(0);
            w.Bool(l.Ignored);
        }
    }

    public static void Points(this WireWriter w, IReadOnlyList<GeoPoint> p)
    {
        // No outer count is written. The two column lengths carry the size, and the reader
        // requires them to be equal.
        w.F64s(p.Select(x => x.Lat).ToArray());
        w.F64s(p.Select(x => x.Lon).ToArray());
    }

    public static List<GeoPoint> Points(this WireReader r)
    {
        var lat = r.F64s();
        var lon = r.F64s();
        if (lat.Length != lon.Length) throw new WireMalformedException();
        // Points are paired by index, so lat [a, b] with lon [c, d] gives (a, c) and (b, d).
        return lat.Select((a, i) => new GeoPoint(a, lon[i])).ToList();
    }

    public static List<TrackSector> Sectors(this WireReader r)
        => r.List(x => new TrackSector(x.Str(), x.F64()));
}
