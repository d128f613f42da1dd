namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

public static class Telemetry
{
    /// <summary>The first index whose value is at least <paramref name="x"/>, by bisection.</summary>
    public static int LowerBound(IReadOnlyList<double> values, double x)
    {
        // hi starts at Count, so a value above every element returns Count, one past the last
        // index; an empty list returns 0.
        int lo = 0, hi = values.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Strict less-than sends equal values left, so the first of a run of duplicates is
            // found.
            if (values[mid] < x) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Local tangent plane, in metres.</summary>
    public static (double x, double y) Xy(GpsSample p, GpsSample origin)
        => ((p.Lon - origin.Lon) * MapRegion.MetersPerDegree * Math.Cos(origin.Lat * Math.PI / 180.0),
            (p.Lat - origin.Lat) * MapRegion.MetersPerDegree);

    /// <summary>
    /// Measured in the plane tangent at b, so accurate only while the two fixes are close together.
    /// </summary>
    public static double Distance(GpsSample a, GpsSample b)
    {
        var (x, y) = Xy(a, b);
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>Each GPS channel's value at the sample's own time, in push order.</summary>
    public static List<TelemetryChannel> GpsChannels(IReadOnlyList<GpsSample> gps)
        => Nucleo.Value(Op.GpsChannels, w => Codec.Gps(w, gps), r => Codec.Channels(r));
}

/// <summary>
/// One lap's GPS path, keyed by cumulative distance so every lap can be read at
/// the same track positions.
/// </summary>
public sealed class LapTrace
{
    /// <summary>Resampling interval along the lap, in metres.</summary>
    public const double Step = 1.0;

    /// <summary>The lap whose path this is.</summary>
    public XrkLap Lap { get; }

    /// <summary>c(m).</summary>
    public double[] Distance { get; }

    /// <summary>t(m).</summary>
    public double[] Time { get; }

    /// <summary>px(m).</summary>
    public double[] X { get; }

    /// <summary>py(m).</summary>
    public double[] Y { get; }

    /// <summary>Track length, in metres.</summary>
    public double Length => Distance.Length == 0 ? 0 : Distance[^1];

    /// <summary>
    /// The arrays are kept as given, not copied; distance, time and both coordinates are read at
    /// the same index.
    /// </summary>
    public LapTrace(XrkLap lap, double[] distance, double[] time, double[] x, double[] y)
    {
        Lap = lap; Distance = distance; Time = time; X = x; Y = y;
    }

    /// <summary>One trace per lap, in lap order, null where a lap has none.</summary>
    public static List<LapTrace> Make(IReadOnlyCollection<XrkLap> laps, IReadOnlyList<GpsSample> gps,
        GpsSample origin, Shift shift = default)
        => Nucleo.Value(Op.Traces, w => { Codec.Gps(w, gps); Codec.Gps(w, [origin]); Codec.Shift(w, shift); Codec.Laps(w, laps); },
            r => r.List(r2 => Codec.OptTrace(r2))!);

    /// <summary>A lap's arc fraction to the matching grid position on a reference of the
    /// given distance.</summary>
    /// <remarks>The scaled distance divided by <see cref="Step"/>, rounded to the
    /// nearest integer with midpoints away from zero.</remarks>
    public int IndexAtReferenceDistance(double u, double refLength)
    {
        // With refLength 400 and Length 410, u = 200 maps to 205; a zero or negative reference
        // leaves u unscaled.
        double scale = refLength > 0 ? Length / refLength : 1.0;
        // Clamped to the grid, so a distance beyond either end yields the first or last sample
        // instead of throwing.
        return Math.Max(0, Math.Min(Distance.Length - 1, (int)Math.Round(u * scale / Step, MidpointRounding.AwayFromZero)));
    }

    /// <summary>The first index at or after <paramref name="s"/>, seconds from the start of lap.</summary>
    public int IndexAtTime(double s)
        => Math.Max(0, Math.Min(Time.Length - 1, Telemetry.LowerBound(Time, s)));

    /// <summary>Time elapsed, as a continuous function of distance, interpolated within
    /// the containing grid cell.</summary>
    public double TimeAtDistance(double d)
    {
        // Past the last cell the final time is returned, and an empty trace gives 0.
        var (i, t) = Segment(d);
        return i + 1 < Time.Length ? Time[i] + (Time[i + 1] - Time[i]) * t : (Time.Length == 0 ? 0.0 : Time[^1]);
    }

    /// <summary>
    /// The cell index is d / Step, assuming Distance sits on the one-metre grid; t is the 0 to 1
    /// fraction clamped within that cell.
    /// </summary>
    internal (int i, double t) Segment(double d)
    {
        if (Distance.Length <= 1) return (0, 0);
        // The upper clamp of Length - 2 keeps i + 1 a valid index.
        int i = Math.Max(0, Math.Min(Distance.Length - 2, (int)(d / Step)));
        double span = Distance[i + 1] - Distance[i];
        // A zero-length cell, from repeated distances, returns t = 0 rather than dividing by zero.
        return (i, span > 0 ? Math.Max(0, Math.Min(1, (d - Distance[i]) / span)) : 0);
    }

    /// <summary>The path position at cumulative distance <paramref name="d"/>, by linear
    /// interpolation within the containing grid cell.</summary>
    /// <remarks>An index snaps to the one-metre grid; interpolating along the segment
    /// removes that.</remarks>
    public (double x, double y) PointAtDistance(double d)
    {
        var (i, t) = Segment(d);
        return i + 1 < X.Length
            ? (X[i] + (X[i + 1] - X[i]) * t, Y[i] + (Y[i + 1] - Y[i]) * t)
            : (X.Length == 0 ? 0.0 : X[^1], Y.Length == 0 ? 0.0 : Y[^1]);
    }

    /// <summary>This lap's time difference to the reference along the track.</summary>
    public double[] DeltaTo(LapTrace reference)
        => Nucleo.Value(Op.Delta, w => { Codec.Trace(w, this); Codec.Trace(w, reference); }, r => r.F64s());

    /// <summary>The reference's cumulative distance at each of this lap's grid positions.</summary>
    public double[] ReferenceDistances(LapTrace reference)
        => Nucleo.Value(Op.ReferenceDistances, w => { Codec.Trace(w, this); Codec.Trace(w, reference); }, r => r.F64s());

    /// <summary>
    /// Clamped like IndexAtTime, so u past the last value gives the final index and an empty array
    /// gives 0.
    /// </summary>
    public static int Index(double[] along, double u)
        => Math.Max(0, Math.Min(along.Length - 1, Telemetry.LowerBound(along, u)));

    /// <summary>The shift between this lap and the reference.</summary>
    public Shift OffsetTo(LapTrace reference)
        => Nucleo.Value(Op.Offset, w => { Codec.Trace(w, this); Codec.Trace(w, reference); }, r => Codec.Shift(r));

    /// <summary>A copy of this trace's path, shifted.</summary>
    public LapTrace Translated(double dx, double dy)
        => new(Lap, Distance, Time, X.Select(v => v + dx).ToArray(), Y.Select(v => v + dy).ToArray());

    /// <summary>This lap's value of a channel at each of its grid positions, null outside
    /// the log.</summary>
    public double?[] Values(TelemetryChannel channel)
        => Time.Select(t => channel.ValueAt(Lap.Start + t)).ToArray();
}
