using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

/// <summary>
/// Recorta as voltas pelo percurso em vez de por tempo, a partir dos cruzamentos
/// da trajetória com o gate de chegada.
/// </summary>
public static class LapCutter
{
    /// <summary>
    /// Instantes em que a trajetória, já deslocada por <paramref name="shift"/>, cruza o gate.
    /// </summary>
    public static double[] CrossingTimes(IReadOnlyList<GpsSample> gps, GpsSample origin,
        TrackGate gate, Shift shift = default) => Nucleo.Nucleo.Value(Nucleo.Op.CrossingTimes, w =>
    {
        Codec.Gps(w, gps);
        // The origin goes through the same GPS list encoding as a one-element list, not a separate
        // format.
        Codec.Gps(w, new[] { origin });
        Codec.Gate(w, gate);
        Codec.Shift(w, shift);
    }, r => r.F64s());

    /// <summary>Divide a sessão nas voltas do cronômetro nos instantes dados.</summary>
    public static List<XrkLap> Cut(IReadOnlyCollection<XrkLap> laps, double[] times, double window = 8) =>
        Nucleo.Nucleo.Value(Nucleo.Op.CutAt, w => { Codec.Laps(w, laps); w.F64s(times); w.F64(window); }, r => Codec.Laps(r));

    /// <summary>
    /// Corta a sessão inteira no gate, com um deslocamento geral e, opcionalmente,
    /// um deslocamento próprio por número de volta.
    /// </summary>
    public static List<XrkLap> Cut(AnalysisData data, TrackGate gate, Shift shift = default,
        IReadOnlyDictionary<int, Shift>? lapShifts = null) => Nucleo.Nucleo.Value(Nucleo.Op.CutSession, w =>
    {
        Codec.Analysis(w, data);
        Codec.Gate(w, gate);
        Codec.Shift(w, shift);
        // Overrides are written in ascending lap-number order, so the same dictionary always
        // produces the same payload. A null map is written as a count of zero.
        var overrides = (lapShifts ?? new Dictionary<int, Shift>()).OrderBy(p => p.Key);
        w.Count(overrides.Count());
        foreach (var (number, deltas) in overrides)
        {
            w.I64(number);
            Codec.Shift(w, deltas);
        }
    }, r => Codec.Laps(r));
}
