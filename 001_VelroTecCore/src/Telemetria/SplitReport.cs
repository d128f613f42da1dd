using System.Collections.Generic;
using System.Linq;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

/// <summary>Parciais: tempo por setor de cada volta, calculados pelo motor numa só viagem;
/// Make devolve null se o motor não devolver relatório.</summary>
public sealed class SplitReport
{
    public sealed record Lap(int Number, double Time, double[]? Splits, bool Ignored = false)
    {
        /// <summary>entra na conta: completa e sem corte manual.</summary>
        public bool Counts => !Ignored && Splits != null;
    }

    public IReadOnlyList<Lap> Laps { get; }
    public Lap? BestLap { get; }
    /// <summary>óptimo: melhor tempo de cada setor, soma = volta ideal.</summary>
    public double[] Best { get; }
    public double Ideal => Best.Sum();

    private SplitReport(IReadOnlyList<Lap> laps, Lap? best, double[] b)
    {
        Laps = laps; BestLap = best; Best = b;
    }

    /// <summary>null = motor não devolveu relatório. `all` é a lista INTEIRA: melhor/óptimo é do evento.</summary>
    public static SplitReport? Make(IReadOnlyList<Lap> all)
    {
        // The engine answers with indexes into `all`, not lap copies, so the list must stay in the
        // same order.
        var res = Nucleo.Nucleo.Value(Op.SplitReport, w => Nucleo.Codec.SplitLaps(w, all.ToList()),
            x => x.Bool() ? (x.List(y => y.Int()), x.Int(), x.F64s()) : ((List<int>, int, double[])?)null);
        if (res == null) return null;
        // Laps and the best lap are looked up by those indexes; an index out of range throws here.
        return new SplitReport(res.Value.Item1.Select(i => all[i]).ToList(), all[res.Value.Item2], res.Value.Item3);
    }

    // ------- algoritmos extra sobre as mesmas passagens -------

    public sealed record Rolling(int Lap, int Sector, double[] Splits)
    {
        public double Time => Splits.Sum();
    }

    /// <summary>
    /// Recomputed by the engine on every read; cache the value if it is used more than once.
    /// </summary>
    public Rolling RollingLap => Nucleo.Nucleo.Value(Op.SplitRolling, w => Nucleo.Codec.SplitLaps(w, Laps.ToList()),
        r => new Rolling(r.Int(), r.Int(), r.F64s()))!;
    /// <summary>
    /// Null when the engine reports no deviation; also recomputed on every read.
    /// </summary>
    public (double[] Inside, double Score)? Deviation => Nucleo.Nucleo.Value(
        Op.SplitDeviation, w => Nucleo.Codec.SplitLaps(w, Laps.ToList()),
        r => r.Bool() ? (r.F64s(), r.F64()) : ((double[], double)?)null);
}
