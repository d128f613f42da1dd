/*
 * Tests track maps built from a synthetic closed loop. The loop is generated in metres and is also
 * turned into a three-lap GPS session. TrackMap is built either from the trace through Make or
 * from the session through FromSession. The tests check length and closure, sector editing, corner
 * sectors, matching of shifted traces, and saving and reloading through SessionDatabase with
 * rotation and corner names.
 */
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class MapTests
{
    /// <summary>
    /// Origin is the reference point for converting between metres and GPS degrees.
    /// </summary>
    static readonly GpsSample Origin = new(0, -23.5, -46.6, 0);

    /// <summary>Retângulo de 100 × 40 m de retas com quatro curvas de 15 m de raio, a partir do meio
    /// da reta de baixo, em sentido anti-horário; um ponto por metro, deslocado de (dx, dy).</summary>
    static LapTrace Loop(double dx = 0, double dy = 0)
    {
        // Straights of 100 and 40 m are joined by quarter circles of radius 15 m, each arc πr/2 ≈
        // 23.56 m. The loop is therefore 374.25 m long, and s from 0 to 374 yields 375 points.
        const double a = 100, b = 40, r = 15, arc = Math.PI * r / 2;
        var legs = new[] { a / 2, arc, b, arc, a, arc, b, arc, a / 2 };
        var total = legs.Sum();
        var pts = new List<(double X, double Y)>();
        for (var s = 0.0; s <= total + 1e-9; s += 1)
        {
            // Every point re-walks the legs from the start at (0, −35), heading east, using up s
            // metres leg by leg.
            double x = 0, y = -b / 2 - r, h = 0, left = s;
            for (var k = 0; k < legs.Length; k++)
            {
                var l = Math.Min(left, legs[k]);
                if (k % 2 == 0) { x += l * Math.Cos(h); y += l * Math.Sin(h); }
                else
                {
                    // The turn is counter-clockwise, so the centre lies r to the left of the
                    // heading. The heading advances by l / r radians and the point is placed back
                    // on the circle.
                    var (cx, cy) = (x - r * Math.Sin(h), y + r * Math.Cos(h));
                    h += l / r;
                    (x, y) = (cx + r * Math.Sin(h), cy - r * Math.Cos(h));
                }
                if ((left -= l) <= 0) break;
            }
            pts.Add((x + dx, y + dy));
        }
        // Distance equals the point index because points are 1 m apart; the second series is a
        // tenth of it.
        var d = pts.Select((_, i) => (double)i).ToArray();
        return new LapTrace(new XrkLap(1, 0, 40, LapKind.Timed), d, d.Select(v => v / 10).ToArray(),
            pts.Select(p => p.X).ToArray(), pts.Select(p => p.Y).ToArray());
    }

    static TrackMap Made(Func<TrackCorner, GeoPoint, string?>? names = null) =>
        TrackMap.Make("Pista", "Curvas", "", Loop(), new AnalysisData(new XrkSession { Gps = [Origin] }), names);

    /// <summary>Três voltas do <see cref="Loop"/> a 20 m/s, GPS a 10 Hz.</summary>
    static XrkSession ThreeLaps()
    {
        var (l, n) = (Loop(), Loop().X.Length - 1);
        // n = 374 one-metre steps, so at 20 m/s a lap takes 18.7 s.
        var lapTime = n / 20.0;
        return new XrkSession
        {
            Laps = Enumerable.Range(0, 3).Select(k => new XrkLap(k + 1, k * lapTime, (k + 1) * lapTime, LapKind.Timed)).ToList(),
            Gps = Enumerable.Range(0, 3 * n / 2 + 1).Select(j => (t: j / 10.0, i: 2 * j % n)).Select(p => new GpsSample(p.t,
                Origin.Lat + l.Y[p.i] / 111320, Origin.Lon + l.X[p.i] / (111320 * Math.Cos(Origin.Lat * Math.PI / 180)), 72)).ToList(),
        };
    }

    [Fact]
    public void AMapMadeFromASessionOnALoopIsClosedAndAsLongAsTheLoop()
    {
        var m = TrackMap.FromSession("Pista", 0, "teste", new AnalysisData(ThreeLaps()), 2, (c, _) => c.Number == 2 ? "Bico de pato" : null);
        // 374.25 m, the length of the loop; the map may come out up to 4 m short.
        var loop = 2 * 100 + 2 * 40 + 2 * Math.PI * 15;
        Assert.InRange(m.Length, loop - 4, loop + 1);
        // Closed means the first and last map points lie under 3 m apart.
        Assert.True(Telemetry.Distance(new GpsSample(0, m.Points[0].Lat, m.Points[0].Lon, 0),
            new GpsSample(0, m.Points[^1].Lat, m.Points[^1].Lon, 0)) < 3);
        Assert.Equal(4, m.Sectors.Count);
        // Four corners give four sectors. The names callback names corner 2, which lands on the
        // second sector.
        Assert.Equal("Bico de pato", m.Sectors[1].Name);
        Assert.Equal(m.Length, m.Sectors[^1].End);
        // Trace projects the map back to metres around Origin, so it should redraw the loop's
        // coordinates.
        var t = m.Trace(Origin);
        Assert.InRange(t.Length, m.Length - 2, m.Length + 2);
        Assert.Equal(Loop().X[0], t.X[0], 3);
        Assert.Equal(Loop().Y[100], t.Y[100], 0);
    }

    [Fact]
    public void EqualSectorsSplitTheLength()
    {
        var m = Made();
        m.SetEqualSectors(3);
        Assert.Equal(["Setor 1", "Setor 2", "Setor 3"], m.Sectors.Select(s => s.Name));
        Assert.Equal([m.Length / 3, m.Length * 2 / 3, m.Length], m.Sectors.Select(s => s.End));
    }

    [Fact]
    public void SplitsAreAddedAndMovedWithinTheirNeighbours()
    {
        var m = Made();
        m.SetEqualSectors(2);
        var half = m.Length / 2;
        m.AddSplit(100);
        Assert.Equal([100, half, m.Length], m.Sectors.Select(s => s.End));
        m.AddSplit(half + 2);
        // A split 2 m past an existing one is refused, so the count stays at three.
        Assert.Equal(3, m.Sectors.Count);
        m.MoveSplit(0, 120);
        Assert.Equal(120, m.Sectors[0].End);
        m.MoveSplit(0, half + 50);
        // A moved split is clamped so the neighbouring sector keeps at least MinSector.
        Assert.Equal(half - TrackMap.MinSector, m.Sectors[0].End);
        m.MoveSplit(2, 10);
        // The last sector ends at the lap end and does not move.
        Assert.Equal(m.Length, m.Sectors[2].End);
    }

    [Fact]
    public void CornerSectorsGiveOneSectorPerCorner()
    {
        var m = Made();
        m.SetEqualSectors(7);
        m.SetCornerSectors();
        Assert.Equal(4, m.Sectors.Count);
        Assert.Equal(m.Length, m.Sectors[^1].End);
        // Cada fronteira cai numa reta: a primeira entre a curva 1 (≈ 50–74 m) e a 2 (≈ 114–137 m).
        Assert.InRange(m.Sectors[0].End, 80, 108);
    }

    [Fact]
    public void AMapMatchesTheSameLoopOnly()
    {
        var m = Made();
        // A copy shifted 3 m east and 2 m south still matches; one 60 m north does not.
        Assert.True(m.Matches(Loop(3, -2), Origin));
        Assert.False(m.Matches(Loop(0, 60), Origin));
    }

    [Fact]
    public void AMapSavedWithRotationAndACornerNameIsThereAfterReopening()
    {
        var root = Path.Combine(Path.GetTempPath(), "velrotec-map-" + Guid.NewGuid().ToString("N"));
        var db = new SessionDatabase(root);
        GeoPoint? apex = null;
        // The callback only records the GPS point of corner 2 and names nothing.
        var m = Made((c, g) => { if (c.Number == 2) apex = g; return null; });
        db.SaveMap(m);
        db.SetMapRotation("Pista", -90);
        db.RenameCorner("Pista", apex!.Lat, apex.Lon, "Bico de pato");
        LocalDatabase.Close(root);
        db = new SessionDatabase(root);
        // MapsFor finds the map under "pista" although it was saved as "Pista".
        var back = Assert.Single(db.MapsFor("pista"));
        Assert.Equal(m.Points, back.Points);
        Assert.Equal(m.Sectors.Select(s => (s.Name, s.End)), back.Sectors.Select(s => (s.Name, s.End)));
        // A rotation of −90 is read back as 270.
        Assert.Equal(270, db.MapRotation("Pista"));
        // A fresh map asks the database for a name at each corner point, and the name stored at
        // corner 2's point comes back.
        Assert.Equal("Bico de pato", Made((_, g) => db.CornerName("Pista", g.Lat, g.Lon)).Sectors[1].Name);
        LocalDatabase.Close(root);
        Directory.Delete(root, true);
    }
}
