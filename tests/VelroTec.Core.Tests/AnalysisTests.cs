using VelroTec.Core.Analise;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class AnalysisTests
{
    // A stadium loop: two 100 m straights joined by half circles of 30 m radius.
    const double Lat0 = -23.5, Lon0 = -46.6, R = 30, S = 100;
    static readonly double Loop = 2 * S + 2 * Math.PI * R;

    static (double x, double y) At(double s)
    {
        s %= Loop;
        if (s < S) return (s, -R);
        if ((s -= S) < Math.PI * R) return (S + R * Math.Sin(s / R), -R * Math.Cos(s / R));
        if ((s -= Math.PI * R) < S) return (S - s, R);
        s -= S;
        return (-R * Math.Sin(s / R), R * Math.Cos(s / R));
    }

    /// <summary>One lap of the loop per time, each at an even pace, GPS at 10 Hz moved (dx, dy) metres.</summary>
    static XrkSession Session(double[] times, LapKind kind = LapKind.Timed, double dx = 0, double dy = 0)
    {
        var s = new XrkSession { Driver = "Teste", Track = "Oval", Date = "07/25/25", Time = "10:00:00" };
        double end = 0;
        foreach (var t in times) { s.Laps.Add(new XrkLap(s.Laps.Count + 1, end, end + t, kind)); end += t; }
        for (var k = 0; k * 0.1 <= end + 1e-9; k++)
        {
            var lap = s.Laps.FindLast(l => l.Start <= k * 0.1)!;
            var (x, y) = At(Loop * (lap.Number - 1 + Math.Min(1, (k * 0.1 - lap.Start) / lap.Duration)));
            s.Gps.Add(new GpsSample(k * 0.1, Lat0 + (y + dy) / 111320.0,
                Lon0 + (x + dx) / (111320.0 * Math.Cos(Lat0 * Math.PI / 180)), Loop / lap.Duration));
        }
        return s;
    }

    static readonly double[] Times = [30, 27, 28.5];

    [Fact]
    public void BestLapIsTheFastestAndTheDeltaEndsAtTheLapTimeDifference()
    {
        var d = new AnalysisData(Session(Times));
        Assert.Equal(2, d.BestLap!.Number);
        Assert.Equal(3, d.Traces.Count);
        Assert.InRange(d.Traces[1].Length, Loop - 2, Loop + 1);
        var a = LapAligner.For(d)!;
        var best = d.Traces[2];
        Assert.All(a.Delta(best, best), x => Assert.Equal(0, x, 9));
        Assert.Equal(3.0, a.Delta(d.Traces[1], best)[^1], 1);
        Assert.Equal(1.5, a.Delta(d.Traces[3], best)[^1], 1);
        // Halfway round, lap 1 (30 s) is 1.5 s behind lap 2 (27 s).
        var along = a.ReferenceDistances(d.Traces[1], best);
        Assert.Equal(1.5, a.Delta(d.Traces[1], best)[LapTrace.Index(along, Loop / 2)], 1);
    }

    [Fact]
    public void SectorTimesAddUpToTheLap()
    {
        var d = new AnalysisData(Session(Times));
        var a = LapAligner.For(d)!;
        var sectors = new List<TrackSector> { new("A", 100), new("B", 250), new("C", a.Line.Length) };
        var times = a.SectorTimes(d.Traces[1], sectors)!;
        Assert.Equal(3, times.Length);
        Assert.Equal(30, times.Sum(), 1);
        Assert.Equal(30 * 100 / Loop, times[0], 0);
    }

    [Fact]
    public void ShortOrUntimedLapsAreNeverBest()
    {
        var s = Session([30, 27, 28.5]);
        // Lap 2 now stops halfway round: short, so not the best.
        s.Laps[1] = s.Laps[1] with { End = s.Laps[1].Start + 13.5 };
        Assert.Equal(3, new AnalysisData(s).BestLap!.Number);
        Assert.Null(new AnalysisData(Session(Times, LapKind.Out)).BestLap);
    }

    [Fact]
    public void SecondSessionIsShiftedOntoTheFirst()
    {
        var first = new AnalysisData(Session(Times));
        var second = new AnalysisData(Session([29, 31], dx: 4, dy: -3), first.Origin);
        var a = LapAligner.For(first)!;
        var shift = a.ShiftFor(second);
        Assert.Equal(-4, shift.Dx, 0);
        Assert.Equal(3, shift.Dy, 0);
        var laps = a.AlignedLaps(second, shift);
        Assert.Equal([1, 2], laps.Keys.Order());
        Assert.True(a.Follows(laps[1]));
        Assert.Equal(2.0, a.Delta(laps[1], first.Traces[2])[^1], 1);
    }

    [Fact]
    public void SplitReportSumsTheBestSectors()
    {
        var report = SplitReport.Make([
            new(1, 29, [10, 12, 7]), new(2, 30, [9, 11, 10]),
            new(3, 27, [9, 9, 9], Ignored: true), new(4, 31, null)])!;
        Assert.Equal(1, report.BestLap!.Number);
        Assert.Equal(9 + 11 + 7, report.Ideal);
        Assert.Equal((1, 2), (report.RollingLap.Lap, report.RollingLap.Sector));
        Assert.Equal([7, 9, 11], report.RollingLap.Splits);
        Assert.Equal(Math.Sqrt(0.5), report.Deviation!.Value.Score, 9);
        Assert.Null(SplitReport.Make([new(1, 29, null)]));
    }

    [Fact]
    public void SectorDeltaRestartsAtEachSector()
    {
        double?[] delta = [0, 0.1, 0.2, 0.4, null, 0.5];
        double[] along = [0, 10, 20, 30, 40, 50];
        var sd = ChannelCatalog.SectorDelta(delta, along, [[(0, 20)], [(20, 50)]]);
        Assert.Equal([0, 0.1, 0.2, 0.2, null, 0.3], sd.Select(x => x is { } v ? Math.Round(v, 9) : (double?)null));
        var diff = ChannelCatalog.Difference([5, 6, 7], [0, 5, 20], [1, 3], [0, 10]);
        Assert.Equal([4, 4, null], diff);
    }
}
