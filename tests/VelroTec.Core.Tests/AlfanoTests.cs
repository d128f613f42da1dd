using VelroTec.Core.Dash;
using VelroTec.Core.Database;
using VelroTec.Core.Nuvem;
using VelroTec.Core.Telemetria;
using VelroTec.Stubs.Alfano;

namespace VelroTec.Core.Tests;

public class AlfanoTests
{
    static (AlfanoStandIn Unit, AlfanoClient Client) Make(string pin = AlfanoProtocol.DefaultPin,
        Func<string, bool, Task<string?>>? ask = null, MemorySecretStore? pins = null)
    {
        var unit = new AlfanoStandIn { Pin = pin };
        // QuietAfterFailure is zero so the tests do not wait out a quiet period after a refused
        // attempt.
        var bus = new AlfanoBus(unit) { QuietAfterFailure = TimeSpan.Zero };
        // ask answers PIN prompts, and pins, when given, is where an accepted PIN is kept.
        return (unit, new AlfanoClient(AlfanoStandIn.DeviceId, unit.Name, bus, pins, ask));
    }

    [Fact]
    public async Task WrongPinIsRefusedAndTheRightOneIsAcceptedAndKept()
    {
        var (_, refused) = Make("123456");
        // With no ask callback, a unit whose PIN is not the default refuses the connection with
        // PinRejected.
        var e = await Assert.ThrowsAsync<AlfanoException>(() => refused.DeviceInfoAsync());
        Assert.Equal(AlfanoErrorKind.PinRejected, e.Kind);

        var pins = new MemorySecretStore();
        var (unit, client) = Make("123456", (_, _) => Task.FromResult<string?>("123456"), pins);
        await client.DeviceInfoAsync();
        Assert.True(unit.IsConnected(AlfanoStandIn.DeviceId));
        // The accepted PIN is stored under the unit's name.
        Assert.Equal("123456", pins.Get(unit.Name));
    }

    [Fact]
    public async Task AfterTheFourthRefusalNoPinIsAskedFor()
    {
        var answers = new Queue<string?>(["111111", "222222", "333333", "482913"]);
        var (_, client) = Make("482913", (_, _) => Task.FromResult(answers.Dequeue()));
        var e = await Assert.ThrowsAsync<AlfanoException>(() => client.DeviceInfoAsync());
        Assert.Equal(AlfanoErrorKind.PinRejected, e.Kind);
        // The right PIN is still in the queue: three answers were used and the fourth refusal
        // ended the attempt.
        Assert.Equal("482913", Assert.Single(answers));
    }

    [Fact]
    public async Task DirectoryListsTheUnitsSessions()
    {
        var (unit, client) = Make();
        var list = await client.ListSessionsAsync();
        // Best lap is the minimum of LapsMs without its first and last entries, the out and in
        // laps. TimedLaps must match the listed lap count.
        Assert.Equal(unit.Runs.Select(r => (r.Date, r.Time, r.Track, r.Driver, r.TimedLaps, (long?)r.LapsMs[1..^1].Min())),
            list.Select(s => (s.Date, s.Time, s.Track, s.Driver, s.Laps, s.BestLapMs)));
        Assert.Equal("alfano_20240316_101500.alf", list[0].FileName);
    }

    [Fact]
    public async Task DownloadedAlfReadsBackWithTheSameLapsAndSamples()
    {
        var (unit, client) = Make();
        var session = (await client.ListSessionsAsync())[1];
        var run = unit.Runs[1];
        var dir = Directory.CreateTempSubdirectory().FullName;
        var alf = Path.Combine(dir, session.FileName);
        // DownloadAsync returns a file path, which is moved to the listed file name so XrkReader
        // sees an .alf.
        File.Move(await client.DownloadAsync(session, null), alf);

        var s = XrkReader.Read(alf);
        // The download carries the date in the .xrk "MM/DD/YY" form.
        Assert.Equal((run.Driver, run.Track, "03/16/24"), (s.Driver, s.Track, s.Date));
        Assert.Equal(run.LapsMs, s.Laps.Select(l => (uint)Math.Round(l.Duration * 1000)));
        Assert.Equal([LapKind.Out, LapKind.Timed, LapKind.Timed, LapKind.In], s.Laps.Select(l => l.Kind));
        Assert.Equal(run.Samples.Length, s.Gps.Count);
        var (x, g) = (run.Samples[^7], s.Gps[^7]);
        // The unit stores scaled integers: milliseconds, degrees ×1e7, km/h ×100 and tenths of a
        // degree. The reader gives seconds, degrees and km/h. [^7] checks one sample near the end.
        Assert.Equal((x.Ms / 1000.0, x.Lat / 1e7, x.Lon / 1e7, x.SpeedKmh100 / 100.0), (g.T, g.Lat, g.Lon, g.Speed));
        Assert.Equal(run.Samples.Select(p => (double)p.Rpm), s.Channel("rpm")!.Values);
        Assert.Equal(x.TempDeci / 10.0, s.Channel("t1")!.Values[^7]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task DownloadedSessionsAppearInTheLibrary()
    {
        var (unit, client) = Make();
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new DownloadsStore(new SessionDatabase(root), [client]);
        await store.Refresh();
        Assert.Equal(unit.Runs.Count, (await store.DownloadNew()).Downloaded.Count);

        var entries = new SessionDatabase(root).Entries().OrderBy(e => e.Session.FileName).ToList();
        Assert.All(entries, e => Assert.True(e.FileExists && e.FilePath.EndsWith(".alf")));
        // As sessões do stand-in estão em ordem de data, como os nomes alfano_AAAAMMDD_HHMMSS.alf.
        Assert.Equal(unit.Runs.Select(r => (r.Driver, r.LapsMs[1..^1].Select(m => (int)m).ToList())),
            entries.Select(e => (e.Session.Driver, e.Record.LapTimesMs!)));
        // Releases the database kept for root before the folder is deleted.
        LocalDatabase.Close(root);
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData(true, AlfanoErrorKind.BadChecksum)]
    [InlineData(false, AlfanoErrorKind.ShortReply)]
    public async Task DamagedReplyGivesTheMatchingError(bool flip, AlfanoErrorKind kind)
    {
        var (unit, client) = Make();
        // flip inverts byte 5, which must be caught as BadChecksum. Otherwise the last 10 bytes
        // are cut off, which gives ShortReply.
        unit.Mangle = r => flip ? r.Select((b, i) => i == 5 ? (byte)~b : b).ToArray() : r[..^10];
        var e = await Assert.ThrowsAsync<AlfanoException>(() => client.ListSessionsAsync());
        Assert.Equal(kind, e.Kind);
    }
}
