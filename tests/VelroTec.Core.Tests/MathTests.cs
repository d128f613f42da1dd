/*
 * Tests the math-channel engine and the channel catalogue on small built sessions.
 * MathEngine.Check and References parse formulas, Evaluate turns named formulas into computed
 * channels over an XrkSession, and ChannelCatalog supplies GPS-derived channels, ids and
 * categories. One test runs through the database: math channels imported from an AJMC document are
 * stored, survive a reopen, and are computed when AnalysisModel opens a session.
 */
using System.Text;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class MathTests
{
    /// <summary>RPM subindo 100 por segundo e velocidade de 36 km/h, 0–10 s a 10 Hz, GPS só para o enquadramento.</summary>
    static XrkSession Recorded()
    {
        // 101 times from 0.0 to 10.0 s in 0.1 s steps, so rpm runs from 5000 to 6000 and the two
        // laps meet at 5.0 s.
        var t = Enumerable.Range(0, 101).Select(i => i / 10.0).ToArray();
        return new XrkSession
        {
            Laps = [new XrkLap(1, 0, 5, LapKind.Timed), new XrkLap(2, 5, 10, LapKind.Timed)],
            Channels =
            [
                new("rpm", "RPM", "rpm", t, t.Select(x => 5000 + 100 * x).ToArray()),
                new("spd", "Speed", "km/h", t, t.Select(_ => 36.0).ToArray()),
            ],
            Gps = [new GpsSample(0, -23.5, -46.6, 0), new GpsSample(10, -23.5, -46.6, 0)],
        };
    }

    [Fact]
    public void AnImportedAjmcIsComputedOnTheSessionAsItIsOpened()
    {
        // The two entries use the two accepted shapes, generated_channel_name and name, and become
        // the channels math:RPM k and math:Fast.
        var mine = MathEngine.ImportAjmc(Encoding.UTF8.GetBytes("""
            [{"generated_channel_name": "RPM k", "formula": "\"RPM\" / 1000", "unit": "krpm", "frequency": 20},
             {"name": "Fast", "formula": "IF(speed GT 65, 1, 0)", "frequency": 4}]
            """));
        // The sibling -src folder holds the source .xrk that is imported into the library under
        // root.
        var root = Path.Combine(Path.GetTempPath(), "velrotec-math-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root + "-src");
        var db = new SessionDatabase(root);
        Library.ImportFiles(db, [XrkFile.Write(Path.Combine(root + "-src", "a.xrk"), XrkTests.Session())]);
        Assert.Equal(2, db.ImportMathChannels(mine));
        // Closing and reopening makes the later asserts depend on the stored math channels, not on
        // the list imported in memory.
        LocalDatabase.Close(root);
        db = new SessionDatabase(root);
        var m = new AnalysisModel { Database = db };
        m.Show(AnalysisModel.Read(db.Entries()[0], null, db.MathChannels), db.Entries()[0]);
        var s = m.Data!.Session;
        var lap = m.Reference!.Value;
        Assert.Contains(m.EveryChannel, c => c.Id == "math:Fast");
        // For each sample of the reference lap, RPM k must equal rpm / 1000 within 1e-6; for
        // example, 6000 rpm gives 6.0.
        Assert.Equal(m.Values("rpm", lap).Select(v => v / 1000), m.Values("math:RPM k", lap), (a, b) => Math.Abs(a!.Value - b!.Value) < 1e-6);
        // The files are deleted here, and s is still read below, so the asserts that follow need
        // only the session already loaded in memory.
        LocalDatabase.Close(root);
        Directory.Delete(root, true);
        Directory.Delete(root + "-src", true);
        var (rpm, speed) = (s.Channel("rpm")!, s.Channel("speed")!);
        foreach (var t in new[] { 10.0, 33.3, 140 })
        {
            Assert.Equal(rpm.ValueAt(t)!.Value / 1000, s.Channel("math:RPM k")!.ValueAt(t)!.Value, 6);
            // Fast is 1 where speed exceeds 65 and 0 otherwise.
            Assert.Equal(speed.ValueAt(t) > 65 ? 1 : 0, s.Channel("math:Fast")!.ValueAt(t));
        }
        Assert.Equal(68.04, s.Channel("gpsSpeed")!.ValueAt(70)!.Value, 0.05);
    }

    [Fact]
    public void ChecksAFormula()
    {
        // Check returns null for a valid formula and a message for an invalid one.
        Assert.Null(MathEngine.Check("rpm / 1000"));
        Assert.NotNull(MathEngine.Check("rpm / ("));
    }

    [Theory]
    [InlineData("\"GPS Speed")]
    [InlineData("FOO(rpm)")]
    [InlineData("MAX(rpm)")]
    [InlineData("rpm 2")]
    [InlineData("rpm)")]
    [InlineData("rpm # 2")]
    [InlineData("")]
    public void SyntaxErrorsAreReportedAndNameNothing(string formula)
    {
        Assert.NotNull(MathEngine.Check(formula));
        // For an invalid formula, References returns null rather than a partial list.
        Assert.Null(MathEngine.References(formula));
    }

    [Fact]
    public void ReferencesNameEachChannelOnce()
    {
        Assert.Equal(["rpm", "speed"], MathEngine.References("(rpm + speed) * 2"));
        // The quoted name with its [m/s] suffix gives GPS Speed, and RPM after rpm counts as the
        // same channel, so two names remain.
        Assert.Equal(["GPS Speed", "rpm"], MathEngine.References("IF(\"GPS Speed\"[m/s] GT 10 AND rpm LT 9000, RPM, 0)"));
    }

    [Fact]
    public void EvaluatesAtTheRecordedTimesAndReportsMissingChannels()
    {
        // Five formulas run on Recorded(); oil2 names a channel that the session lacks.
        var (computed, errors) = MathEngine.Evaluate(
        [
            new("k", "rpm / 1000"), new("slope", "DERIV(RPM)", Frequency: 5), new("ms", "\"speed\"[m/s]"),
            new("lapSeconds", "LAP_INTEG(1)"), new("oil2", "\"Oil Press\" * 2"),
        ], Recorded());
        var k = computed.Single(c => c.Id == "math:k");
        // At 3.5 s rpm is 5000 + 350 = 5350, so k is 5.35.
        Assert.Equal(5.35, k.ValueAt(3.5)!.Value, 6);
        // rpm rises by 100 each second, so its derivative at 4 s is 100.
        Assert.Equal(100, computed.Single(c => c.Name == "slope").ValueAt(4)!.Value, 6);
        // The [m/s] suffix turns 36 km/h into 10 m/s.
        Assert.Equal(10, computed.Single(c => c.Name == "ms").ValueAt(2)!.Value, 6);
        // O integral de 1 recomeça no início da volta 2 (5 s).
        var lap = computed.Single(c => c.Name == "lapSeconds");
        Assert.Equal(4.9, lap.ValueAt(4.9)!.Value, 6);
        Assert.Equal(1.0, lap.ValueAt(6)!.Value, 6);
        // A formula with a missing input yields no channel, and its error, keyed by formula name,
        // names that input.
        Assert.DoesNotContain(computed, c => c.Name == "oil2");
        Assert.Contains("Oil Press", errors["oil2"]);
    }

    [Fact]
    public void CatalogueIdsAreUniqueAndCoverTheIdsTheProgramNames()
    {
        var ids = ChannelCatalog.All.Select(c => c.Id).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.Subset(ids.ToHashSet(), ChannelCatalog.Defaults.Concat(["gpsSpeed", "brakeG", "invRadius", "sectorDelta", "brakeOn", "brakeTime"]).ToHashSet());
    }

    [Fact]
    public void ASessionWithGpsGetsItsGpsDerivedChannels()
    {
        // 30 s numa roda de 50 m de raio a 72 km/h, sentido anti-horário, GPS a 25 Hz.
        const double r = 50, v = 20, lat0 = -23.5, lon0 = -46.6;
        // 751 fixes at 25 Hz span 0 to 30 s, and a is the angle covered at v / r = 0.4 rad/s.
        var gps = Enumerable.Range(0, 751).Select(i =>
        {
            var t = i / 25.0;
            var a = v / r * t;
            // Counter-clockwise travel points along (-sin a, cos a) east and north, so the course
            // is atan2 of the two, folded into 0–360.
            var course = (Math.Atan2(-Math.Sin(a), Math.Cos(a)) * 180 / Math.PI + 360) % 360;
            return new GpsSample(t, lat0 + r * Math.Sin(a) / 111320, lon0 + r * Math.Cos(a) / (111320 * Math.Cos(lat0 * Math.PI / 180)), 72) { Course = course };
        }).ToList();
        var got = ChannelCatalog.Channels(new XrkSession { Laps = [new XrkLap(1, 0, 30, LapKind.Timed)], Gps = gps });
        double At(string id) => got.Single(c => c.Id == id).ValueAt(15)!.Value;
        Assert.Equal(72, At("gpsSpeed"), 3);
        // v² / r = 400 / 50 = 8 m/s², about 0.815 g; only the magnitude is compared, to one
        // decimal.
        Assert.Equal(0.815, Math.Abs(At("gpsLatAcc")), 1);
        Assert.Equal(0, At("gpsLonAcc"), 3);
        Assert.Equal(50, At("radius"), 0);
        Assert.Equal(0, At("phase"));
        Assert.DoesNotContain(got, c => c.Id == "rpmSpeed");
    }

    [Fact]
    public void AMathChannelReplacingACatalogueChannelTakesItsId()
    {
        // Raio matches a catalogue channel by name and takes its id, while Slip matches none and
        // gets math:Slip.
        var got = ChannelCatalog.Channels(Recorded(), [new("Raio", "42", "m"), new("Slip", "rpm / Speed")]);
        Assert.Equal("radius", ChannelCatalog.IdOf(new("raio", "1")));
        Assert.Equal(42, got.Single(c => c.Id == "radius").Values[0]);
        // At t = 0 the values are 5000 / 36 ≈ 138.89, with Speed resolved to the spd channel.
        Assert.Equal(5000 / 36.0, got.Single(c => c.Id == "math:Slip").Values[0], 6);
    }

    [Fact]
    public void MissingNamesWhatTheSessionLacks()
    {
        var rpmSpeed = ChannelCatalog.Channel("rpmSpeed")!;
        var s = Recorded();
        // rpmSpeed needs RPM and a GPS speed channel, and Recorded() has only RPM.
        Assert.Equal("Falta o canal GPS Speed", ChannelCatalog.Missing(rpmSpeed, s));
        s.Channels.Add(new("v", "Velocidade GPS", "km/h", [0], [1]));
        Assert.Equal("", ChannelCatalog.Missing(rpmSpeed, s));
        // Index 0 is the rpm channel, so RPM is now the missing input.
        s.Channels.RemoveAt(0);
        Assert.Equal("Falta o canal RPM", ChannelCatalog.Missing(rpmSpeed, s));
    }

    [Theory]
    [InlineData("Water Temp", "°C", ChannelCategory.Temperature, true)]
    [InlineData("RPM", "rpm", ChannelCategory.Engine, true)]
    [InlineData("Lambda", "", ChannelCategory.Engine, false)]
    [InlineData("Lat Acc", "g", ChannelCategory.Grip, false)]
    [InlineData("Misc", "", ChannelCategory.Other, false)]
    public void UnknownChannelsFallInACategoryByNameAndUnit(string name, string unit, ChannelCategory cat, bool basic)
    {
        // The name fills both of the first two arguments, and the unit steers the category; for
        // example, °C gives Temperature.
        Assert.Equal(cat, ChannelCatalog.Category(name, name, unit));
        Assert.Equal(basic, ChannelCatalog.IsBasic(name, name, unit));
    }
}
