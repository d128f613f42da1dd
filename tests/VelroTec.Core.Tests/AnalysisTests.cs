/*
 * Tests the analysis model on synthetic sessions: a stadium loop driven at an even pace per lap,
 * written as a temporary .xrk and read back. The tests check best lap and delta, a second session
 * aligned onto the first, and how the reference and sectors are rebuilt after removing or
 * replacing a session. They also cover short laps, per-session settings kept in the database, the
 * saved-analysis round trip, the split report, and the sector-delta and difference channels.
 * Session builds the track data and Entry or Open read it.
 */
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class AnalysisTests
{
    // A stadium loop: two 100 m straights joined by half circles of 30 m radius.
    const double Lat0 = -23.5, Lon0 = -46.6, R = 30, S = 100;
    /// <summary>
    /// 2·100 + 2π·30 ≈ 388.5 m per lap.
    /// </summary>
    static readonly double Loop = 2 * S + 2 * Math.PI * R;

    /// <summary>
    /// Maps distance along the loop to metres. The bottom straight runs at y = −30 from x = 0 to
    /// 100, then the right half circle centred at (100, 0), then the top straight back at y = 30,
    /// then the left half circle. For example, s = 100 + 15π gives (130, 0).
    /// </summary>
    static (double x, double y) At(double s)
    {
        s %= Loop;
        if (s < S) return (s, -R);
        if ((s -= S) < Math.PI * R) return (S + R * Math.Sin(s / R), -R * Math.Cos(s / R));
        if ((s -= Math.PI * R) < S) return (S - s, R);
        s -= S;
        return (-R * Math.Sin(s / R), R * Math.Cos(s / R));
    }

    /// <summary>
    /// One lap of the loop per time, each at an even pace, GPS at 10 Hz moved (dx, dy) metres; the first
    /// lap is Out, the last In, as a logger writes them.
    /// </summary>
    static XrkSession Session(double[] times, double dx = 0, double dy = 0)
    {
        var s = new XrkSession { Driver = "Teste", Track = "Oval", Date = "07/25/25", Time = "10:00:00" };
        double end = 0;
        foreach (var t in times)
        {
            // The first lap is Out and the last is In. A single-time session gives one Out lap
            // only.
            var kind = s.Laps.Count == 0 ? LapKind.Out : s.Laps.Count == times.Length - 1 ? LapKind.In : LapKind.Timed;
            // Laps are back to back: each starts where the previous one ended.
            s.Laps.Add(new XrkLap(s.Laps.Count + 1, end, end + t, kind));
            end += t;
        }
        // One sample every 0.1 s up to the session end. The 1e-9 keeps the final sample despite
        // rounding in k·0.1; Times, for example, sums to 155.5 s, giving samples k = 0…1555.
        for (var k = 0; k * 0.1 <= end + 1e-9; k++)
        {
            var lap = s.Laps.FindLast(l => l.Start <= k * 0.1)!;
            // Distance is the number of finished loops plus the fraction of the current lap,
            // capped at 1. Every lap is then exactly one loop at constant speed.
            var (x, y) = At(Loop * (lap.Number - 1 + Math.Min(1, (k * 0.1 - lap.Start) / lap.Duration)));
            // 111,320 m per degree of latitude. Longitude is scaled by the cosine of the latitude,
            // and speed is loop length over lap time in m/s.
            s.Gps.Add(new GpsSample(k * 0.1, Lat0 + (y + dy) / 111320.0,
                Lon0 + (x + dx) / (111320.0 * Math.Cos(Lat0 * Math.PI / 180)), Loop / lap.Duration));
        }
        return s;
    }

    /// <summary>The session as the Analysis page opens it: written as a .xrk and read through the model.</summary>
    static (DatabaseEntry E, AnalysisData D) Entry(XrkSession s, GpsSample? origin = null)
    {
        var path = XrkFile.Write(Path.Combine(Path.GetTempPath(), $"analise-{Guid.NewGuid():N}.xrk"), s);
        var ds = new DashSession(Path.GetFileName(path), 0, s.Date, s.Time, s.Laps.Count);
        var e = new DatabaseEntry { DeviceId = "d", DeviceName = "d", Session = ds, Record = new(ds, null, path, DateTime.Now),
            Tags = new(), FileExists = true, FilePath = path };
        // No math channels. The temporary file is deleted even if reading throws.
        try { return (e, AnalysisModel.Read(e, origin, [])); }
        finally { File.Delete(path); }
    }

    static AnalysisData Open(XrkSession s, GpsSample? origin = null) => Entry(s, origin).D;

    /// <summary>
    /// Out 35 s, then timed laps of 30, 27 and 28.5 s, then in 35 s, so lap 3 is best.
    /// </summary>
    static readonly double[] Times = [35, 30, 27, 28.5, 35];

    [Fact]
    public void OpenedLoopHasTheFastestLapAsBestAndItsDelta()
    {
        var d = Open(Session(Times));
        Assert.Equal(3, d.BestLap!.Number);
        var m = new AnalysisModel();
        m.Show(d);
        Assert.Equal(new LapKey(0, 3), m.Reference);
        Assert.All(m.Values("delta", new(0, 3)), x => Assert.Equal(0, x!.Value, 9));
        // Lap 2 ends 30 − 27 = 3 s behind the best lap. Lap 4, checked below, ends 28.5 − 27 = 1.5
        // s behind.
        Assert.Equal(3.0, m.Values("delta", new(0, 2))[^1]!.Value, 1);
        Assert.Null(m.Check(new(0, 2)));
        Assert.Equal(1.5, m.Values("delta", new(0, 4))[^1]!.Value, 1);
        // Sector times of a lap add up to its time.
        Assert.NotEmpty(m.Segments);
        Assert.Equal(30, m.SectorTimes(new(0, 2))!.Sum(), 1);
    }

    [Fact]
    public void OutAndInLapsOnlyOpenWithNoBestLap()
    {
        var d = Open(Session([35, 35]));
        Assert.Null(d.BestLap);
        var m = new AnalysisModel();
        m.Show(d);
        // With no timed lap, the reference falls back to lap 1.
        Assert.Equal(new LapKey(0, 1), m.Reference);
        // No acceleration inside a timed lap: the G gauge keeps its default scale.
        Assert.Equal(new OnboardScale().G, m.OnboardScaleOf(0).G);
    }

    [Fact]
    public void SecondSessionIsShiftedOntoTheFirst()
    {
        var m = new AnalysisModel();
        m.Show(Open(Session(Times)));
        // The second session is moved 4 m east and 3 m south and read with the first session's
        // origin. Compare must shift it back, so the positions agree to the nearest metre.
        m.Compare(Open(Session([35, 29, 31, 35], dx: 4, dy: -3), m.Data!.Origin));
        var (lap, best) = (m.TraceOf(new(1, 2))!, m.RefTrace!);
        Assert.Equal(best.X[100], lap.X[100], 0);
        Assert.Equal(best.Y[100], lap.Y[100], 0);
        // Lap 2 at 29 s against the best at 27 s.
        Assert.Equal(2.0, m.Values("delta", new(1, 2))[^1]!.Value, 1);
    }

    [Fact]
    public void ClosingTheFirstSessionRebuildsTheSectorsOnTheSecond()
    {
        var second = Open(Session([35, 29, 31, 35], dx: 4, dy: -3));
        var m = new AnalysisModel();
        m.Show(Open(Session(Times)));
        m.Compare(second);
        m.SetReference(new(1, 2));
        // The reference points at the second session. After session 0 is removed, the model must
        // equal one that showed the second session alone.
        m.Remove(0);
        var alone = new AnalysisModel();
        alone.Show(second);
        Assert.Equal(alone.Reference, m.Reference);
        Assert.Equal(alone.Segments, m.Segments);
    }

    [Fact]
    public void ReplacingTheSecondSessionHandsTheReferenceBackToTheFirst()
    {
        var first = Open(Session(Times));
        var m = new AnalysisModel();
        m.Show(first);
        m.Compare(Open(Session([35, 29, 31, 35], dx: 4, dy: -3), first.Origin));
        m.SetReference(new(1, 2));
        var third = Open(Session([35, 33, 26, 35]), first.Origin);
        // Replacing the compared session drops a reference that pointed into it, and the reference
        // returns to the first session's best lap.
        m.Compare(third);
        var fresh = new AnalysisModel();
        fresh.Show(first);
        fresh.Compare(third);
        Assert.Equal(new LapKey(0, 3), m.Reference);
        Assert.Equal(fresh.Segments, m.Segments);
        Assert.Equal(fresh.Values("delta", new(1, 3))[^1], m.Values("delta", new(1, 3))[^1]);
    }

    [Fact]
    public void ShortLapIsNeverBest()
    {
        var s = Session(Times);
        // Lap 3 now stops halfway round: short, so not the best.
        s.Laps[2] = s.Laps[2] with { End = s.Laps[2].Start + 13.5 };
        Assert.Equal(4, new AnalysisData(s).BestLap!.Number);
    }

    [Fact]
    public void ExcludedLapsColoursAndVideoStayWithTheSession()
    {
        var root = Path.Combine(Path.GetTempPath(), "velrotec-analise-" + Guid.NewGuid().ToString("N"));
        try
        {
            var db = new SessionDatabase(root);
            Library.ImportFiles(db, [XrkFile.Write(Path.Combine(Directory.CreateDirectory(root + "-src").FullName, "oval.xrk"), Session(Times))]);
            var id = db.Entries()[0].Id;
            // Excluding lap 3 makes lap 4 the best, which becomes the reference after reopening.
            db.SetExcludedLaps(id, new HashSet<int> { 3 }, XrkReader.Read(db.Entries()[0].FilePath));
            var m = new AnalysisModel { Database = db };
            m.Show(AnalysisModel.Read(db.Entries()[0], null, []), db.Entries()[0]);
            m.SetColor(new(0, 2), "#123456", id);
            // A colour chosen for a session that is no longer at that index is dropped.
            m.SetColor(new(0, 2), "#654321", "outra");
            m.SetVideo(0, new SessionVideo("onboard.mp4", 12.5));
            // Closing and reopening the database shows that the colour, video and exclusion were
            // stored, not just held in memory.
            LocalDatabase.Close(root);

            var again = new AnalysisModel { Database = new SessionDatabase(root) };
            var e = again.Database.Entries()[0];
            again.Show(AnalysisModel.Read(e, null, []), e);
            Assert.Equal(new LapKey(0, 4), again.Reference);
            Assert.Equal("#123456", again.ColorHex(new(0, 2)));
            Assert.Equal(new SessionVideo("onboard.mp4", 12.5), again.Video(0));
        }
        finally
        {
            LocalDatabase.Close(root);
            foreach (var d in new[] { root, root + "-src" }) if (Directory.Exists(d)) Directory.Delete(d, true);
        }
    }

    [Fact]
    public void SavedAnalysisReopensTheSameView()
    {
        var (e, d) = Entry(Session(Times));
        var m = new AnalysisModel();
        m.Show(d, e);
        m.Toggle(new(0, 4));
        m.ToggleIgnored(new(0, 2));
        m.SetReference(new(0, 2));
        m.SetRange(10, 100, false);
        var saved = SavedAnalysis.From(m.Saved.Json())!;
        var back = new AnalysisModel();
        // Reopenable pairs the saved sessions with the available entries, and each pair is given
        // the data already read.
        back.Restore(saved, AnalysisModel.Reopenable(saved, [e]).Select(p => (p.Session, p.E, d)).ToList());
        Assert.Equal(m.Selected, back.Selected);
        Assert.Equal(new LapKey(0, 2), back.Reference);
        Assert.Equal(m.Ignored, back.Ignored);
        Assert.Equal((10.0, 100.0), back.Range);
        Assert.Equal(m.Selected.Select(m.ColorHex), back.Selected.Select(back.ColorHex));
    }

    [Fact]
    public void SplitReportSumsTheBestSectors()
    {
        // Lap 3 is fastest but ignored, and lap 4 has no splits, so lap 1 at 29 s is best.
        var report = SplitReport.Make([
            new(1, 29, [10, 12, 7]), new(2, 30, [9, 11, 10]),
            new(3, 27, [9, 9, 9], Ignored: true), new(4, 31, null)])!;
        Assert.Equal(1, report.BestLap!.Number);
        // Best sector of each lap that is not ignored: min(10, 9), min(12, 11), min(7, 10).
        Assert.Equal(9 + 11 + 7, report.Ideal);
        Assert.Equal((1, 2), (report.RollingLap.Lap, report.RollingLap.Sector));
        // The rolling lap starts at lap 1's sector index 2 (7 s) and takes lap 2's first two
        // sectors: 7 + 9 + 11 = 27.
        Assert.Equal([7, 9, 11], report.RollingLap.Splits);
        Assert.Equal(Math.Sqrt(0.5), report.Deviation!.Value.Score, 9);
        // One lap without splits gives no report.
        Assert.Null(SplitReport.Make([new(1, 29, null)]));
    }

    [Fact]
    public void SectorDeltaRestartsAtEachSector()
    {
        double?[] delta = [0, 0.1, 0.2, 0.4, null, 0.5];
        double[] along = [0, 10, 20, 30, 40, 50];
        // Sector 0 spans distance 0–20 and sector 1 spans 20–50. Within sector 1, delta is taken
        // relative to its value of 0.2 at 20: 0.4 − 0.2 = 0.2 and 0.5 − 0.2 = 0.3. A null stays
        // null, and rounding hides float noise.
        var sd = ChannelCatalog.SectorDelta(delta, along, [[(0, 20)], [(20, 50)]]);
        Assert.Equal([0, 0.1, 0.2, 0.2, null, 0.3], sd.Select(x => x is { } v ? Math.Round(v, 9) : (double?)null));
        // The second channel is interpolated at each distance: 5 − 1 = 4 at 0, and 6 − 2 = 4 at 5,
        // where the interpolated value is 2. At 20, beyond its last distance of 10, the result is
        // null.
        var diff = ChannelCatalog.Difference([5, 6, 7], [0, 5, 20], [1, 3], [0, 10]);
        Assert.Equal([4, 4, null], diff);
    }
}
