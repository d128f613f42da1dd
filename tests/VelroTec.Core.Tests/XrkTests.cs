using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class XrkTests
{
    // Three laps around a 300 m circle, RPM and speed every 0.25 s, a gear channel, GPS at 10 Hz.
    internal static XrkSession Session(bool laps = true, bool gps = true)
    {
        double[] t = Enumerable.Range(0, 601).Select(i => i * 0.25).ToArray();
        var s = new XrkSession
        {
            Driver = "Ana Souza", Track = "Kartódromo Granja Viana", Vehicle = "Rotax Max", Championship = "Copa SP",
            Date = "07/25/25", Time = "14:03:27",
            Channels =
            [
                new("rpm", "RPM", "rpm", t, t.Select(x => 9000 + 1000 * Math.Round(Math.Sin(x), 2)).ToArray()),
                new("speed", "Speed", "km/h", t, t.Select(x => 60 + 0.5 * (int)(x * 10 % 40)).ToArray()),
                new("gear", "Gear", "gear", t, t.Select(x => (double)((int)x % 4 + 1)).ToArray(), stepped: true),
            ],
        };
        if (laps) s.Laps = [new(1, 0, 52.3, LapKind.Out), new(2, 52.3, 101.75, LapKind.Timed), new(3, 101.75, 150, LapKind.In)];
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
        byte[] b = what switch
        {
            "text" => "name,size,date\r\n"u8.ToArray(),
            "cut" => XrkFile.Bytes(Session())[..^3],
            "nolaps" => XrkFile.Bytes(Session(laps: false)),
            _ => XrkFile.Bytes(Session(gps: false)),
        };
        Assert.Equal(kind, Assert.Throws<XrkException>(() => XrkReader.Parse(b)).Kind);
    }
}
