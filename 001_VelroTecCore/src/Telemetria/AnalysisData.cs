namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

/// <summary>
/// A session's laps as traces, to place against a track and read through at any distance.
/// </summary>
/// <remarks>The origin is the first fix of the session unless pinned, and excluded laps stay in
/// <see cref="Session"/> and the traces.</remarks>
public sealed class AnalysisData
{
    public XrkSession Session { get; }
    public IReadOnlyDictionary<int, LapTrace> Traces { get; }
    public GpsSample? Origin { get; }
    public IReadOnlySet<int> Excluded { get; }

    /// <summary>
    /// With neither an origin given nor any GPS fix, Origin is null and no traces are built.
    /// </summary>
    public AnalysisData(XrkSession session, GpsSample? origin = null, IReadOnlySet<int>? excluded = null)
    {
        Session = session;
        Excluded = excluded ?? new HashSet<int>();
        Origin = origin ?? session.Gps.FirstOrDefault();
        var traces = new Dictionary<int, LapTrace>();
        if (Origin is { } o && session.Laps.Count > 0)
        {
            var built = LapTrace.Make(session.Laps, session.Gps, o);
            // Make returns one entry per lap in lap order, so i pairs each result with its lap;
            // laps without a trace are left out of the dictionary.
            for (int i = 0; i < session.Laps.Count; i++) if (built[i] is { } t) traces[session.Laps[i].Number] = t;
        }
        Traces = traces;
    }

    /// <summary>The laps that have a trace and are not excluded.</summary>
    public List<XrkLap> Laps => Session.Laps.Where(l => Traces.ContainsKey(l.Number) && !Excluded.Contains(l.Number)).ToList();

    public XrkLap? BestLap
    {
        get
        {
            // Laps is rebuilt on every read, so it is taken once here so the returned index refers
            // to the same list sent out.
            var laps = Laps;
            // A lap without a trace gets length 0; Laps already filters these, so that branch is
            // only a guard.
            double[] length = laps.Select(l => Traces.TryGetValue(l.Number, out var t) ? t.Length : 0).ToArray();
            long? best = Nucleo.Value(Op.BestLap, w => { Codec.Laps(w, laps); w.F64s(length); }, r => r.OptI64());
            return best is { } i ? laps[(int)i] : null;
        }
    }

    /// <summary>A point shown: y metres north of the origin, x east, as latitude and longitude.</summary>
    /// <remarks>The inverse of <see cref="Telemetry.Xy"/>.</remarks>
    public (double lat, double lon) Coordinate(double x, double y)
        => Origin is not { } o ? (0, 0)
            : (o.Lat + y / MapRegion.MetersPerDegree,
               o.Lon + x / (MapRegion.MetersPerDegree * Math.Cos(o.Lat * Math.PI / 180.0)));

    /// <summary>A channel's least value at a corner of a lap, at the reference's distances.</summary>
    /// <remarks>Null where the lap has no trace, the corner's start maps past its end, or the
    /// channel logged nothing there.</remarks>
    public double? Minimum(TelemetryChannel channel, int lap, TrackCorner corner, double refLength)
    {
        if (!Traces.TryGetValue(lap, out var trace)) return null;
        // Corner bounds are on the reference's axis and are rescaled to this lap's length before
        // indexing.
        int a = trace.IndexAtReferenceDistance(corner.Start, refLength);
        int b = trace.IndexAtReferenceDistance(corner.End, refLength);
        // Reversed bounds, as when a corner wraps past the finish, give null instead of an empty
        // search.
        if (a > b) return null;
        double? m = null;
        for (int i = a; i <= b; i++)
            if (channel.ValueAt(trace.Lap.Start + trace.Time[i]) is { } v && (m is null || v < m.Value)) m = v;
        return m;
    }

}
