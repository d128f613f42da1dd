using System.Text.Json;
using System.Text.Json.Serialization;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

/// <summary>O circuito como o piloto o vê: pontos do traçado e os setores do mapa, em distância.
/// Cada circuito pode ter vários mapas.</summary>
public sealed class TrackMap
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Track { get; set; } = "";
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public List<GeoPoint> Points { get; set; } = new();
    public List<TrackSector> Sectors { get; set; } = new(); // o traçado pertence ao mapa, não ao circuito

    /// <summary>Mesmos nomes e bordas, outra lista — o editor trabalha numa cópia para poder desfazer.</summary>
    public TrackMap Copy() => new()
    {
        Id = Id, Track = Track, Name = Name, Source = Source,
        Points = Points.ToList(),
        Sectors = Sectors.Select(s => s.Copy()).ToList(),
    };

    /// <summary>
    /// Points are spaced Step metres apart, so 501 points give 1000 m; an empty or single-point
    /// line has zero length.
    /// </summary>
    public double Length => Math.Max(0, Points.Count - 1) * Step;

    /// <summary>Metros em que cada setor começa e em que acaba.</summary>
    public List<(double Start, double End)> Bounds
    {
        get
        {
            var total = Length;
            // Each sector starts where the previous one ends; the first always starts at 0 and the
            // last always ends at Length, whatever its stored End says.
            return Sectors.Select((s, i) => (i == 0 ? 0.0 : Sectors[i - 1].End, i == Sectors.Count - 1 ? total : s.End)).ToList();
        }
    }

    public const double Step = 2.0;

    /// <summary>O ponto do traçado onde passa uma certa distância registada.</summary>
    public GeoPoint PointAt(double d) => Points.Count == 0 ? new GeoPoint(0, 0) : Points[Math.Max(0, Math.Min(Points.Count - 1, (int)Math.Round(d / Step, MidpointRounding.AwayFromZero)))];

    // Critérios para deduzir curvas e retas
    public const double MinSector = 5;
    public const double MinStraight = 12;

    /// <summary>Deduz as curvas e retas de uma volta.</summary>
    public static TrackMap Make(string track, string name, string source, LapTrace trace, AnalysisData data, Func<TrackCorner, GeoPoint, string?>? names = null)
    {
        var (points, items) = Nucleo.Nucleo.Value(Op.MapMake, w =>
        {
            Codec.Trace(w, trace);
            if (data.Origin is { } o) { w.U8(1); w.F64(o.Lat); w.F64(o.Lon); }
            else w.U8(0);
        }, r =>
        {
            var pontos = Codec.Points(r);
            // The boolean after the points is read and discarded, but it must be consumed to keep
            // the reader aligned with the sector list that follows.
            r.Bool();
            return (pontos, r.List(x => (Name: x.Str(), Length: x.F64(), Corners: Codec.Corners(x))));
        });

        var map = new TrackMap { Track = track, Name = name, Source = source, Points = points };
        map.Sectors = items.Select(g =>
        {
            // Corners the callback leaves unnamed (null) are dropped; when none is named the
            // sector keeps the name the core returned.
            var nomes = g.Corners.Select(c => names?.Invoke(c, map.PointAt(c.Apex))).OfType<string>().ToList();
            return new TrackSector(nomes.Count == 0 ? g.Name : string.Join(" / ", nomes), g.Length);
        }).ToList();
        return map;
    }

    /// <summary>Qual volta serve de modelo ao mapa de uma sessão: a mais rápida das voltas
    /// cronometradas a partir da terceira; sem estas, a mais rápida das cronometradas.</summary>
    public static int? SuggestedLap(AnalysisData d)
    {
        var timed = d.Laps.Where(l => l.Kind == LapKind.Timed).ToList();
        // Laps 1 and 2 are passed over when a later timed lap exists; with no timed laps at all
        // the result is null.
        var o = timed.Where(l => l.Number >= 3).MinBy(l => l.Duration) ?? timed.MinBy(l => l.Duration);
        return o?.Number;
    }

    /// <summary>Sugere um mapa a partir de uma volta da sessão (a média do traçado, ou a própria volta).</summary>
    public static TrackMap FromSession(string track, int existing, string source, AnalysisData d, int lap, Func<TrackCorner, GeoPoint, string?>? names = null)
    {
        // The averaged line is preferred; the lap's own trace is the fallback, and with neither an
        // empty map named "Mapa" is returned.
        var trace = TrackLine.Average(d, lap) ?? (d.Traces.TryGetValue(lap, out var t) ? t : null);
        return trace == null
            ? new TrackMap { Track = track, Name = "Mapa" }
            : Make(track, existing == 0 ? "Curvas" : $"Mapa {existing + 1}", source, trace, d, names);
    }

    /// <summary>Setores iguais em distância — n partes a dividir o comprimento do mapa.</summary>
    public static List<TrackSector> Equal(int n, double length) => Nucleo.Nucleo.Value(Op.MapEqual,
        w => { w.I64(n); w.F64(length); }, r => Codec.Sectors(r));

    /// <summary>
    /// Existing sector names are replaced along with the bounds.
    /// </summary>
    public void SetEqualSectors(int n) => Sectors = Equal(n, Length);

    /// <summary>O mapa como uma volta mínima, para a desenhar na página.</summary>
    public LapTrace Trace() => Trace(Points.Count > 0 ? new GpsSample(0, Points[0].Lat, Points[0].Lon, 0) : new GpsSample(0, 0, 0, 0));
    public LapTrace Trace(GpsSample o) => Nucleo.Nucleo.Value(Op.MapTrace,
        w => { Codec.Points(w, Points); w.F64(o.Lat); w.F64(o.Lon); }, r => Codec.Trace(r));

    /// <summary>Redistribui os setores pelas curvas do traçado.</summary>
    public void SetCornerSectors() => Sectors = Nucleo.Nucleo.Value(Op.MapCornerSectors, w => Codec.Points(w, Points), r => Codec.Sectors(r));

    /// <summary>Parte o setor onde está a distância d.</summary>
    public void AddSplit(double d)
    {
        var ends = Sectors.Select(s => s.End).ToArray();
        var total = Length;
        // A null index means the split is refused, and the sectors stay unchanged.
        var i = Nucleo.Nucleo.Value(Op.MapAddSplit, w => { w.F64s(ends); w.F64(total); w.F64(d); }, r => r.OptI64());
        if (i is not { } n) return;
        var s = (int)n;
        var end = Sectors[s].End;
        // The new sector takes over the old end, so the bound sequence stays in order: ends 100,
        // 300 with d = 150 become 100, 150, 300.
        Sectors[s].End = d;
        // The default name uses the count before insertion plus one, so it is not guaranteed to be
        // unique after earlier removals.
        Sectors.Insert(s + 1, new TrackSector($"Setor {Sectors.Count + 1}", end));
    }

    /// <summary>Apaga a fronteira depois do setor.</summary>
    public void RemoveSplit(int after)
    {
        // The last sector has no boundary after it, and out-of-range indices are ignored.
        if (after < 0 || after >= Sectors.Count - 1) return;
        Sectors[after].End = Sectors[after + 1].End;
        Sectors.RemoveAt(after + 1);
        // A lone sector must cover the whole map.
        if (Sectors.Count == 1) Sectors[0].End = Length;
    }

    /// <summary>Move a fronteira depois do setor.</summary>
    public void MoveSplit(int after, double d)
    {
        var ends = Sectors.Select(s => s.End).ToArray();
        if (Nucleo.Nucleo.Value(Op.MapMoveSplit, w => { w.F64s(ends); w.I64(after); w.F64(d); },
            r => r.OptF64()) is { } e) Sectors[after].End = e;
    }

    /// <summary>Distância do ponto mais próximo (em metros locais em torno da origem).</summary>
    public double Nearest(double x, double y, GpsSample origin) => Nucleo.Nucleo.Value(Op.MapNearest,
        w => { Codec.Points(w, Points); w.F64(x); w.F64(y); w.F64(origin.Lat); w.F64(origin.Lon); }, r => r.F64());

    /// <summary>Diz se uma volta serve neste mapa (perto de todo o traçado).</summary>
    public bool Matches(LapTrace t, GpsSample origin) => Nucleo.Nucleo.Value(Op.MapMatches,
        w => { Codec.Points(w, Points); Codec.Trace(w, t); w.F64(origin.Lat); w.F64(origin.Lon); }, r => r.Bool());
}
