/*
 * Exercises the local session store and library. The item store keeps order, metadata and
 * pending-change counts; the library imports .xrk files and searches, groups and sorts entries.
 * The tests also cover tags, date and lap edits, export and removal, and the driver and track
 * registry. Each test works under its own temporary root, usually filled through Import. Most
 * checks run after Reopen, which closes the root's LocalDatabase and opens a new SessionDatabase.
 * Dispose closes the database and deletes the root, source and export folders.
 */
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "velrotec-db-" + Guid.NewGuid().ToString("N"));

    private string Src => _root + "-src";

    public void Dispose()
    {
        LocalDatabase.Close(_root);
        foreach (var d in new[] { _root, Src, _root + "-out" })
            if (Directory.Exists(d)) Directory.Delete(d, true);
    }

    /// <summary>
    /// Builds four laps: out, two timed, and in. Lap 2 lasts best seconds and lap 3 lasts best +
    /// 1.5, so with best 61.2 the best lap is lap 2 at 61200 ms. Seventy GPS samples, 4 s apart,
    /// step north from -23.7, -46.69.
    /// </summary>
    private static XrkSession Session(string driver, string track, string date, double best) => new()
    {
        Driver = driver, Track = track, Date = date, Time = "10:30:00",
        Laps = [new(1, 0, 70, LapKind.Out), new(2, 70, 70 + best, LapKind.Timed),
            new(3, 70 + best, 71.5 + 2 * best, LapKind.Timed), new(4, 71.5 + 2 * best, 130 + 2 * best, LapKind.In)],
        Gps = Enumerable.Range(0, 70).Select(i => new GpsSample(i * 4.0, -23.7 + i * 1e-4, -46.69, 20)).ToList(),
    };

    /// <summary>
    /// Duas sessões de pilotos diferentes e um arquivo que não é sessão, importados numa pasta vazia;
    /// com <paramref name="tag"/>, piloto e pista etiquetados depois, como o painel de etiquetas faz.
    /// </summary>
    private (SessionDatabase Db, ImportSummary Summary) Import(bool tag = true)
    {
        Directory.CreateDirectory(Src);
        var files = new[]
        {
            XrkFile.Write(Path.Combine(Src, "ana.xrk"), Session("Ana", "Interlagos", "07/25/25", 61.2)),
            XrkFile.Write(Path.Combine(Src, "beto.xrk"), Session("Beto", "Aldeia", "03/02/24", 62.5)),
            Path.Combine(Src, "notas.txt"),
        };
        // The third path is filled with plain text, so the import meets a file that is not a
        // session.
        File.WriteAllText(files[2], "não é sessão");
        var db = new SessionDatabase(_root);
        var summary = Library.ImportFiles(db, files);
        if (tag)
            foreach (var e in db.Entries())
            {
                // Driver and track are read from each copied file's header and written back as
                // tags.
                var xrk = XrkReader.Read(e.FilePath);
                db.Update([e.Id], t => { t.Driver = xrk.Driver; t.Track = xrk.Track; });
            }
        return (db, summary);
    }

    private SessionDatabase Reopen()
    {
        // The root's LocalDatabase is closed before a new SessionDatabase opens it, so the checks
        // that follow see state after a close and reopen.
        LocalDatabase.Close(_root);
        return new SessionDatabase(_root);
    }

    [Fact]
    public void StoreKeepsItemsOrderMetaAndCountsAcrossReopen()
    {
        var db = LocalDatabase.Open(_root);
        // Holds a tab, an escaped backslash, a raw newline and a carriage return, all of which
        // must come back unchanged.
        const string odd = "{\"t\":\"a\tb\\\\n\nc\r\"}";
        // The optional third value is an order; z, b and a are given none.
        Assert.Equal(5, db.Put("pilotos", [new("z", "{}"), new("y", "{}", 2), new("x", odd, 1), new("b", "{}"), new("a", "{}")]));
        // Só conta o que mudou: z igual, a ganhou ordem.
        Assert.Equal(1, db.Put("pilotos", [new("z", "{}"), new("a", "{}", 0.5)]));
        // Only y exists, so the unknown id is ignored and the count is 1.
        Assert.Equal(1, db.Delete("pilotos", ["y", "nada"]));
        Assert.Equal(2, db.Replace("pistas", [new("p", "{}"), new("q", "{}")]));
        // The second Replace keeps q, adds r and drops p: two changes.
        Assert.Equal(2, db.Replace("pistas", [new("q", "{}"), new("r", "{\"n\":1}")]));
        db.SetMeta("k", "v\tw");
        db.SetMeta("apagar", "x");
        // Setting a meta value to null removes the key.
        db.SetMeta("apagar", null);

        LocalDatabase.Close(_root);
        db = LocalDatabase.Open(_root);
        // Items with an order come first by that order (a at 0.5, x at 1), then b and z; y is
        // gone.
        Assert.Equal(["a", "x", "b", "z"], db.List("pilotos").Select(i => i.Id));
        Assert.Equal(odd, db.Get("pilotos", "x"));
        Assert.Null(db.Get("pilotos", "y"));
        Assert.Equal(["q", "r"], db.List("pistas").Select(i => i.Id));
        Assert.Equal("v\tw", db.Meta("k"));
        Assert.Null(db.Meta("apagar"));
        var (cols, pending) = db.Summary();
        Assert.Equal((4, 2), (cols["pilotos"], cols["pistas"]));
        // Mudanças à espera da nuvem: 5 pilotos (y apagado) e 3 pistas (p apagada).
        Assert.Equal(8, pending);
    }

    [Fact]
    public void ImportCopiesSessionsAndReportsOthersAndDuplicates()
    {
        var (_, summary) = Import(tag: false);
        // Only the two sessions import; the text file is reported in Failed under its name.
        Assert.Equal(["ana.xrk", "beto.xrk"], summary.Imported);
        Assert.Equal(["notas.txt"], summary.Failed.Keys);
        var db = Reopen();
        var e = db.Entries();
        // Piloto e pista do cabeçalho não entram: ficam vazios até serem etiquetados.
        Assert.Equal([("", "", "25/07/2025"), ("", "", "02/03/2024")],
            e.Select(x => (x.Value(DatabaseField.Driver), x.Value(DatabaseField.Track), x.Session.Date)));
        Assert.Equal((4, 61200L), (e[0].Session.Laps, e[0].Session.BestLapMs));
        // Imported files are copies inside the database root.
        Assert.All(e, x => Assert.True(x.FileExists && x.FilePath.StartsWith(_root + Path.DirectorySeparatorChar)));
        // Importing the same file again is reported as a duplicate and adds nothing.
        var again = Library.ImportFiles(db, [Path.Combine(Src, "ana.xrk")]);
        Assert.Equal(["ana.xrk"], again.Duplicates);
        Assert.Empty(again.Imported);
    }

    [Fact]
    public void BrowseSearchesGroupsAndSorts()
    {
        Import();
        var e = Reopen().Entries();
        // Search matches the lowercase "aldeia" against the track tag Aldeia.
        Assert.Equal("beto.xrk", Assert.Single(SessionDatabase.Search(e, "aldeia")).Session.FileName);
        Assert.Equal(["Ana", "Beto"], SessionDatabase.Groups(e, DatabaseGrouping.Driver).Select(g => g.Title));
        Assert.Equal(["Julho de 2025", "Março de 2024"], SessionDatabase.Groups(e, DatabaseGrouping.Month).Select(g => g.Title));
        Assert.Equal(["beto.xrk", "ana.xrk"], SessionDatabase.Sorted(e, DatabaseSort.OldestFirst).Select(x => x.Session.FileName));
    }

    [Fact]
    public void TagsDateLapsColoursNotesAndAdoptSurviveReopen()
    {
        var db = Import().Db;
        var id = db.Entries()[0].Id;
        db.Update([id], t => { t[DatabaseField.Championship] = "Copa"; t.Notes = "chuva"; });
        db.SetDate([id], "01/08/2025", "09:00:00");
        // Excluding lap 2 (61.2 s) makes lap 3 (62.7 s) the best, and the reopened entry shows
        // this.
        db.SetExcludedLaps(id, new HashSet<int> { 2 }, XrkReader.Read(db.Entries()[0].FilePath));
        db.SetLapColor(id, 3, "#FF0000");
        // Adopt creates 5 records from the tags. After reopen they include drivers Ana and Beto
        // and the single championship Copa, and a second Adopt finds nothing new.
        Assert.Equal(5, db.Adopt(db.Entries()));

        db = Reopen();
        var ana = db.Entries().Single(x => x.Id == id);
        Assert.Equal(("Copa", "chuva", "01/08/2025", "09:00:00"), (ana.Value(DatabaseField.Championship), ana.Notes, ana.Session.Date, ana.Session.Time));
        Assert.Equal([2], ana.ExcludedLaps);
        Assert.Equal(3, ana.Session.BestLapNumber);
        Assert.Equal("#FF0000", ana.Tags.LapColors!["3"]);
        Assert.Equal(["Ana", "Beto"], db.Drivers.Select(d => d.Name));
        Assert.Equal("Copa", Assert.Single(db.Championships).Name);
        Assert.Equal(0, db.Adopt(db.Entries()));
    }

    [Fact]
    public void ExportFlagsConflictsAndRemoveLeavesOneEntry()
    {
        var db = Import(tag: false).Db;
        var e = db.Entries();
        var ids = e.Select(x => x.Id).ToHashSet();
        var dest = Directory.CreateDirectory(_root + "-out").FullName;
        Assert.Equal(2, Library.ExportFiles(e, ids, dest).Exported.Count);
        // Once exported, both names already exist in dest, so both are reported as conflicts.
        Assert.Equal(["ana.xrk", "beto.xrk"], Library.ExportConflicts(e, ids, dest));

        // The note gives the entry a tag, which Remove must drop together with the entry and its
        // file.
        db.Update([e[0].Id], t => t.Notes = "some junto");
        Library.Remove(db, [e[0].Id], deleteFiles: true);
        db = Reopen();
        Assert.Equal("beto.xrk", Assert.Single(db.Entries()).Session.FileName);
        Assert.False(File.Exists(e[0].FilePath));
        Assert.Empty(db.Tags);
    }

    [Fact]
    public void RegistrySavesRenamesDeletesAndSuggests()
    {
        var db = Import().Db;
        var beto = db.Entries()[1].Id;
        // The name is saved trimmed. That first name stays as the dash name when the record is
        // later renamed.
        var carla = db.SaveRecord(new DriverRecord { Name = " Carla ", Number = "7" });
        db.Update([beto], t => t.Driver = "Carla");
        var renamed = carla.Copy();
        renamed.Name = "Carla Souza";
        db.SaveRecord(renamed);
        // Names are unique ignoring case, so a second "carla souza" is refused.
        Assert.Throws<RegistryException>(() => db.SaveRecord(new DriverRecord { Name = "carla souza" }));
        db.DeleteRecord<TrackRecord>(db.SaveRecord(new TrackRecord { Name = "Aldeia" }).Id);

        db = Reopen();
        var d = Assert.Single(db.Drivers);
        Assert.Equal(("Carla Souza", "Carla", "7"), (d.Name, d.DashName, d.Number));
        // Renaming the record also rewrote the tag of the entry that said "Carla".
        Assert.Equal("Carla Souza", db.Entries().Single(x => x.Id == beto).Value(DatabaseField.Driver));
        // Pista apagada fica dispensada: Adopt só cria Ana e Interlagos.
        Assert.Equal(2, db.Adopt(db.Entries()));
        Assert.Equal(["Interlagos"], db.Tracks.Select(t => t.Name));
        Assert.Equal(["Ana", "Carla Souza"], db.SuggestionsFor(db.Entries(), DatabaseField.Driver));
    }

    /// <summary>Uma sessão baixada cujo chip diz piloto ANA e pista GRANJA, adotada no cadastro.</summary>
    private SessionDatabase FromTheChip()
    {
        var db = new SessionDatabase(_root);
        // A downloaded dashboard session with no tags, so Adopt takes ANA and GRANJA from its
        // header fields.
        db.Index.MarkDownloaded(new DashSession("a_0001.xrk", 1, "25/07/2025", "10:30:00", 3, null, null, "ANA", "GRANJA"),
            Library.ImportDevice, null, null, null, DateTime.UtcNow);
        db.Adopt(db.Entries());
        return db;
    }

    [Fact]
    public void RenamingATrackKeepsItsCornerNamesRotationAndOffset()
    {
        var db = FromTheChip();
        // Corner names, rotation and offset are stored under the track name, here the chip name
        // GRANJA.
        db.RenameCorner("GRANJA", -23.7, -46.69, "S do Senna");
        db.SetMapRotation("GRANJA", 90);
        db.SetMapOffset("GRANJA", new(3, 4));
        var track = db.Tracks.Single().Copy();
        track.Name = "Kartódromo Granja Viana";
        db.SaveRecord(track);
        var now = db.Entries()[0].Value(DatabaseField.Track);
        // After the record is renamed, the entry reads the new name, and lookups under it still
        // find what was stored under GRANJA.
        Assert.Equal("Kartódromo Granja Viana", now);
        Assert.Equal(("S do Senna", 90.0, new MapOffset(3, 4)),
            (db.CornerName(now, -23.7, -46.69), db.MapRotation(now), db.MapOffsetFor(now)));
    }

    [Fact]
    public void ARenamedRecordDeletedStaysGoneUnderItsDashName()
    {
        var db = FromTheChip();
        var driver = db.Drivers.Single().Copy();
        driver.Name = "Ana Lima";
        // Both records are renamed and then deleted. Adopt must not recreate them from the chip
        // names ANA and GRANJA that the session still carries.
        db.DeleteRecord<DriverRecord>(db.SaveRecord(driver).Id);
        var track = db.Tracks.Single().Copy();
        track.Name = "Kartódromo Granja Viana";
        db.DeleteRecord<TrackRecord>(db.SaveRecord(track).Id);
        Assert.Equal(0, db.Adopt(db.Entries()));
        Assert.Empty(db.Drivers);
    }
}
