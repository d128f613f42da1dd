/*
 * Tests that a synthetic session written by XrkFile is read back intact by XrkReader, and that bad
 * input is rejected with a specific error kind. Other tests cover how the reader drops repeated
 * laps and samples, how it rebuilds a GPS time whose high bits are corrupted, how GPS samples
 * become channels, and how quantity codes map to units. Session builds the shared fixture, which
 * each test serializes with XrkFile.Bytes or XrkFile.Write and then parses again.
 */
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class XrkTests
{
    // Three laps, RPM and speed every 0.25 s (M bursts), gear at irregular times (S samples), GPS at 10 Hz.
    internal static XrkSession Session(bool laps = true, bool gps = true)
    {
        // 601 ticks at 0.25 s run from 0 to 150 s, so the channels end exactly where the last lap
        // ends.
        double[] t = Enumerable.Range(0, 601).Select(i => i * 0.25).ToArray();
        // Gear times are i*3.7 s plus 0.4 s times i mod 3, so i=2 gives 8.2 s and the spacing is
        // uneven. Gear values cycle through 1 to 4, and the channel is marked as stepped.
        var s = new XrkSession
        {
            Driver = "Ana Souza", Track = "Kartódromo Granja Viana", Vehicle = "Rotax Max", Championship = "Copa SP",
            Date = "07/25/25", Time = "14:03:27",
            Channels =
            [
                new("rpm", "RPM", "rpm", t, t.Select(x => 9000 + 1000 * Math.Round(Math.Sin(x), 2)).ToArray()),
                new("speed", "Speed", "km/h", t, t.Select(x => 60 + 0.5 * (int)(x * 10 % 40)).ToArray()),
                new("gear", "Gear", "gear", Enumerable.Range(0, 40).Select(i => (i * 3700 + i % 3 * 400) / 1000.0).ToArray(),
                    Enumerable.Range(0, 40).Select(i => (double)(i % 4 + 1)).ToArray(), stepped: true),
            ],
        };
        // The three laps follow on from each other with no gaps and cover 0 to 150 s as Out, Timed
        // and In.
        if (laps) s.Laps = [new(1, 0, 52.3, LapKind.Out), new(2, 52.3, 101.75, LapKind.Timed), new(3, 101.75, 150, LapKind.In)];
        // 1501 samples at 0.1 s also span 0 to 150 s. They trace a small loop around a fixed
        // point, and the course advances by 0.72 degrees per sample.
        if (gps)
            s.Gps = Enumerable.Range(0, 1501).Select(i => new GpsSample(i / 10.0,
                    -23.5 + 0.00043 * Math.Sin(i * 0.0126), -46.8 + 0.00047 * Math.Cos(i * 0.0126), 68.04)
                { Altitude = 812.5, Satellites = 11, PosAccuracy = 0.9, SpeedAccuracy = 0.36, Course = (270 + i * 0.72) % 360 })
                .ToList();
        return s;
    }

    [Theory]
    [InlineData(".xrk")]
    [InlineData(".xrz")]
    public void WrittenSessionReadsBack(string ext)
    {
        var s = Session();
        // The test reads from the path that Write returns, and both extensions must give the same
        // session back.
        var path = XrkFile.Write(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext), s);
        var r = XrkReader.Read(path);
        File.Delete(path);

        Assert.Equal((s.Driver, s.Track, s.Vehicle, s.Championship, s.Date, s.Time),
            (r.Driver, r.Track, r.Vehicle, r.Championship, r.Date, r.Time));
        Assert.Equal(s.Laps, r.Laps);
        Assert.Equal(s.Channels.Select(c => (c.Id, c.Name, c.Unit, c.Stepped)), r.Channels.Select(c => (c.Id, c.Name, c.Unit, c.Stepped)));
        for (int i = 0; i < s.Channels.Count; i++)
        {
            Assert.Equal(s.Channels[i].Times, r.Channels[i].Times);
            Assert.Equal(s.Channels[i].Values, r.Channels[i].Values);
        }
        Assert.Equal(s.Gps.Count, r.Gps.Count);
        foreach (var (a, b) in s.Gps.Zip(r.Gps))
        {
            Assert.Equal(a.T, b.T);
            // Position, speed, altitude and course are compared within a tolerance, but time,
            // satellite count and accuracies must match exactly.
            Assert.Equal(a.Lat, b.Lat, 1e-7);
            Assert.Equal(a.Lon, b.Lon, 1e-7);
            Assert.Equal(a.Speed, b.Speed, 0.03);
            Assert.Equal(a.Altitude, b.Altitude, 0.02);
            Assert.Equal(a.Course!.Value, b.Course!.Value, 0.05);
            Assert.Equal((a.Satellites, a.PosAccuracy, a.SpeedAccuracy), (b.Satellites, b.PosAccuracy, b.SpeedAccuracy));
        }
    }

    public static TheoryData<string, XrkErrorKind> BadFiles => new()
    {
        { "text", XrkErrorKind.NotXrk },
        { "cut", XrkErrorKind.Damaged },
        { "nolaps", XrkErrorKind.NoLaps },
        { "nogps", XrkErrorKind.NoGps },
    };

    [Theory]
    [MemberData(nameof(BadFiles))]
    public void BadFilesGiveTheirKind(string what, XrkErrorKind kind)
    {
        // In the cut case the last 3 bytes of a valid file are dropped.
        byte[] b = what switch
        {
            "text" => "name,size,date\r\n"u8.ToArray(),
            "cut" => XrkFile.Bytes(Session())[..^3],
            "nolaps" => XrkFile.Bytes(Session(laps: false)),
            _ => XrkFile.Bytes(Session(gps: false)),
        };
        Assert.Equal(kind, Assert.Throws<XrkException>(() => XrkReader.Parse(b)).Kind);
    }

    [Fact]
    public void RepeatedMarkersAndSamplesAreDroppedAndASkippedLapIsFilledIn()
    {
        var s = Session();
        // Lap 1 appears twice and lap 2 is missing. The water channel has two samples at 0.5 s.
        s.Laps = [new(1, 0, 50, LapKind.Out), new(1, 0, 50, LapKind.Out), new(3, 80, 130, LapKind.In)];
        s.Channels = [new("water", "Water", "C", [0, 0.5, 0.5, 2], [50, 51, 99, 52])];
        var r = XrkReader.Parse(XrkFile.Bytes(s));
        // The reader is expected to fill the missing lap 2 as a Timed lap from 50 to 80 s, between
        // its neighbours.
        Assert.Equal([new(1, 0, 50, LapKind.Out), new(2, 50, 80, LapKind.Timed), new XrkLap(3, 80, 130, LapKind.In)], r.Laps);
        // Only the first sample at 0.5 s (51) is kept, so 99 is dropped.
        Assert.Equal([50, 51, 52], r.Channels[0].Values);
    }

    [Fact]
    public void GpsTimecodeWithCorruptHighBitsFollowsTheReceiverClock()
    {
        var s = Session();
        var b = XrkFile.Bytes(s);
        // The 500th GPS record: its logger timecode jumps by 65536 ms (byte 2 of the i32, +1), checksum kept.
        int p = -1;
        // p starts at -1, so the first search begins at offset 0. Each later search starts just
        // past the previous match, and after 500 passes p is the offset of the 500th marker.
        for (int k = 0; k < 500; k++) p = b.AsSpan(p + 1).IndexOf("<hGPS "u8) + p + 1;
        // The timecode starts 12 bytes after the marker, so offset 14 is its third byte, and
        // adding 1 there adds 65536.
        b[p + 14]++;
        b[p + 12 + 56 + 5]++;
        // Index 499 is the 500th record, and its time must not change.
        Assert.Equal(s.Gps[499].T, XrkReader.Parse(b).Gps[499].T);
    }

    [Fact]
    public void GpsChannelsHoldEachQuantityAtTheSampleTimes()
    {
        var g = Session().Gps.Take(3).ToList();
        // Setting a null course in the middle should drop only that sample from the heading
        // channel.
        g[1] = g[1] with { Course = null };
        var ch = Telemetry.GpsChannels(g);
        var speed = ch.Single(c => c.Name == "GPS Speed");
        Assert.Equal(g.Select(x => x.T), speed.Times);
        Assert.Equal(g.Select(x => x.Speed), speed.Values);
        Assert.Equal([g[0].T, g[2].T], ch.Single(c => c.Name == "GPS Heading").Times);
        Assert.True(ch.Single(c => c.Name == "GPS Nsat").Stepped);
    }

    /// <summary>
    /// 0x8F differs from 15 only in the high bit, and both are expected to give rpm. Code 99 is
    /// expected to give an empty unit.
    /// </summary>
    [Theory]
    [InlineData(15, "rpm")]
    [InlineData(0x8F, "rpm")]
    [InlineData(0x95, "V")]
    [InlineData(99, "")]
    public void UnitFollowsTheQuantityCode(byte q, string unit) => Assert.Equal(unit, XrkReader.Unit(q));
}
