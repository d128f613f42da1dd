using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

/// <summary>
/// Alinha as voltas de uma sessão pelo percurso, a partir de uma linha central,
/// para que a comparação seja por distância e não por tempo.
/// </summary>
public sealed class LapAligner
{
    /// <summary>Linha central usada como eixo do alinhamento.</summary>
    public LapTrace Line { get; }
    /// <summary>Gates transversais ao eixo.</summary>
    public IReadOnlyList<TrackGate> Gates { get; }
    /// <summary>Estações devolvidas junto com os gates.</summary>
    public double[] Apexes { get; }

    /// <param name="spacing">Espaçamento do eixo, em metros.</param>
    /// <param name="halfWidth">Meia largura do gate, em metros.</param>
    public LapAligner(LapTrace line, double spacing = 10, double halfWidth = 15)
    {
        Line = line;
        (Gates, Apexes) = Nucleo.Nucleo.Value(Nucleo.Op.AlignerNew, w =>
        {
            Codec.Trace(w, line);
            w.F64(spacing);
            w.F64(halfWidth);
        }, r => (r.List(Codec.Gate), r.F64s()));
    }

    public static LapAligner? For(AnalysisData data, TrackMap? map = null)
    {
        if (data.Origin == null) return null;
        // A track map, when given, takes precedence over the line averaged from the session's own
        // laps.
        var line = map != null ? map.Trace(data.Origin) : TrackLine.Average(data);
        // Builds an aligner only when the centre line has more than 20 points. A shorter or
        // missing line gives null, the same as a session with no origin.
        return line != null && line.X.Length > 20 ? new LapAligner(line) : null;
    }

    /// <summary>Pares de nós do alinhamento da volta com o eixo.</summary>
    public List<(double, double)> Knots(LapTrace t) => Nucleo.Nucleo.Value(Nucleo.Op.Knots, w =>
    {
        Codec.Aligner(w, this);
        Codec.Trace(w, t);
    }, r =>
    {
        // Zip stops at the shorter array, so if the two lists differ in length, the extra values
        // are dropped silently.
        var first = r.F64s();
        var second = r.F64s();
        return first.Zip(second, (a, b) => (a, b)).ToList();
    });

    /// <summary>Estação de cada ponto da trajetória ao longo do eixo.</summary>
    /// <returns>Estação por amostra.</returns>
    public double[] Stations(LapTrace t) => Nucleo.Nucleo.Value(Nucleo.Op.Stations, w =>
    {
        Codec.Aligner(w, this);
        Codec.Trace(w, t);
    }, r => r.F64s());

    /// <summary>Distâncias na referência correspondentes aos pontos da volta.</summary>
    public double[] ReferenceDistances(LapTrace t, LapTrace reference) => Nucleo.Nucleo.Value(Nucleo.Op.AlignedReference, w =>
    {
        Codec.Aligner(w, this);
        Codec.Trace(w, t);
        Codec.Trace(w, reference);
    }, r => r.F64s());

    /// <summary>Diferença de tempo da volta para a referência ao longo do percurso.</summary>
    public double[] Delta(LapTrace t, LapTrace reference) => Nucleo.Nucleo.Value(Nucleo.Op.AlignedDelta, w =>
    {
        Codec.Aligner(w, this);
        Codec.Trace(w, t);
        Codec.Trace(w, reference);
    }, r => r.F64s());

    /// <summary>Diz se a volta acompanhou o percurso.</summary>
    public bool Follows(LapTrace t) => Nucleo.Nucleo.Value(Nucleo.Op.Follows, w =>
    {
        Codec.Aligner(w, this);
        Codec.Trace(w, t);
    }, r => r.Bool());

    /// <summary>
    /// Instantes em que a volta sai de cada trecho; nulo se não puderem ser calculados.
    /// </summary>
    public double[]? Cuts(LapTrace t, IReadOnlyList<TrackSector> sectors) =>
        Nucleo.Nucleo.Value(Nucleo.Op.Cuts, w =>
        {
            Codec.Aligner(w, this);
            Codec.Trace(w, t);
            // Only each sector's end station is sent. The sectors are assumed to be in track
            // order, with each one starting where the previous one ends.
            w.F64s(sectors.Select(s => s.End).ToArray());
        }, r => r.Bool() ? r.F64s() : null);

    /// <summary>Tempo gasto em cada trecho, ou nulo se não puder ser calculado.</summary>
    public double[]? SectorTimes(LapTrace t, IReadOnlyList<TrackSector> sectors) =>
        Nucleo.Nucleo.Value(Nucleo.Op.SectorTimes, w =>
        {
            Codec.Aligner(w, this);
            Codec.Trace(w, t);
            w.F64s(sectors.Select(s => s.End).ToArray());
        }, r => r.Bool() ? r.F64s() : null);

    /// <summary>Gate em estação 0, que é a chegada.</summary>
    public TrackGate? Finish => Gates.FirstOrDefault(g => g.Station == 0);

    /// <summary>Deslocamento que alinha as voltas desta sessão antes de cortar nelas.</summary>
    public Shift ShiftFor(AnalysisData data) => Nucleo.Nucleo.Value(Nucleo.Op.SessionShift, w =>
    {
        Codec.Aligner(w, this);
        Codec.Analysis(w, data);
    }, r => Codec.Shift(r));

    /// <summary>Cada volta do arquivo alinhada, por número de volta.</summary>
    public Dictionary<int, LapTrace> AlignedLaps(AnalysisData data, Shift shift = default)
    {
        // Without an origin the laps cannot be placed, so the result is an empty map and the core
        // is never called.
        if (data.Origin == null) return new();
        var traces = Nucleo.Nucleo.Value(Nucleo.Op.AlignedLaps, w =>
        {
            Codec.Aligner(w, this);
            Codec.Analysis(w, data);
            Codec.Shift(w, shift);
        }, r => Codec.Traces(r));
        var map = new Dictionary<int, LapTrace>();
        // If two traces share a lap number, the later one overwrites the earlier one.
        foreach (var t in traces) map[t.Lap.Number] = t;
        return map;
    }

    /// <param name="gps">Pontos crus da volta de <paramref name="t"/>.</param>
    /// <param name="refGps">Pontos crus da referência.</param>
    public DeltaCheck Check(LapTrace t, LapTrace reference, double? expected = null,
        IReadOnlyList<GpsSample>? gps = null, IReadOnlyList<GpsSample>? refGps = null)
    {
        var issues = Nucleo.Nucleo.Value(Nucleo.Op.DeltaCheck, w =>
        {
            Codec.Aligner(w, this);
            Codec.Trace(w, t);
            Codec.Trace(w, reference);
            w.OptF64(expected);
            Codec.OptGps(w, gps);
            Codec.OptGps(w, refGps);
        }, r => r.List(r => (r.U8(), r.Str())));

        var check = new DeltaCheck();
        foreach (var (level, text) in issues)
            check.Issues.Add(new DeltaCheck.Issue(level == 2 ? DeltaCheck.Level.Bad : DeltaCheck.Level.Caution, text));
        return check;
    }
}

public sealed class DeltaCheck
{
    public enum Level { Ok, Caution, Bad }
    public sealed record Issue(Level Level, string Text);
    public List<Issue> Issues { get; } = new();
    /// <summary>
    /// Relies on the enum order Ok &lt; Caution &lt; Bad, so Max gives the most severe level. With
    /// no issues the result is Ok.
    /// </summary>
    public Level Worst => Issues.Count == 0 ? Level.Ok : Issues.Max(i => i.Level);
    public string Summary => string.Join("\n", Issues.Select(i =>
        i.Text.Length == 0 ? "." : char.ToUpper(i.Text[0]) + i.Text[1..] + "."));
    public const double Tolerance = 0.02;
}
