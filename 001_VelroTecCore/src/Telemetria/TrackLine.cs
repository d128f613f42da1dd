/*
 * Refits one line from lap traces through Nucleo: one overload passes the traces, an optional seed
 * trace, half-width and pass count; the other seeds from a session's chosen or best lap.
 */
namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

public static class TrackLine
{
    /// <summary>The track, refit from the laps.</summary>
    public static LapTrace? Average(IReadOnlyCollection<LapTrace> laps, LapTrace? seed, double halfWidth = 10.0, int passes = 2)
        => Nucleo.Value(Op.AverageLine, w => { Codec.Traces(w, laps); Codec.Trace(w, seed); w.F64(halfWidth); w.U32((uint)passes); }, r => Codec.Trace(r));

    /// <summary>The mean lap as a single line.</summary>
    public static LapTrace? Average(AnalysisData data, int? seed = null)
    {
        int? s = seed ?? data.BestLap?.Number;
        // Null when no seed lap exists, the seed lap has no trace, or the session lacks an origin.
        if (s is null || !data.Traces.TryGetValue(s.Value, out var first) || data.Origin is null) return null;
        return Nucleo.Value(Op.AverageSession, w => { Codec.Analysis(w, data); Codec.Trace(w, first); }, r => Codec.OptTrace(r));
    }
}
