using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Telemetria;

public sealed record XrkLap(
    int Number,
    double Start,
    double End,
    LapKind Kind)
{
    public double Duration => End - Start;
}

public sealed class TelemetryChannel
{
    public string Id { get; }
    public string Name { get; }
    public string Unit { get; }
    public double[] Times { get; }
    public double[] Values { get; }

    // Digital channels jump between values without ever passing through the midpoint;
    // linear interpolation between 2 would invent a value that never existed.
    public bool Stepped { get; }

    public TelemetryChannel(string id, string name, string unit, double[] times, double[] values,
        bool stepped = false)
    {
        Id = id; Name = name; Unit = unit; Times = times; Values = values; Stepped = stepped;
    }

    // Null outside the recorded range, on non-finite samples and across gaps longer than 1.5 s,
    // so a bracket over dropped samples does not interpolate straight through the hole.
    public double? ValueAt(double t)
    {
        if (Times.Length == 0 || t < Times[0] || t > Times[^1]) return null;
        int i = Telemetry.LowerBound(Times, t);
        // An exact hit returns the sample itself, with no bracket or gap check.
        if (i < Times.Length && Times[i] == t) return double.IsFinite(Values[i]) ? Values[i] : null;
        // This guards against t falling outside the bracket even after the range check.
        if (i <= 0 || i >= Times.Length) return null;
        double dt = Times[i] - Times[i - 1];
        // Equal or out-of-order timestamps give dt <= 0 and are treated as a gap.
        if (dt <= 0 || dt > 1.5 || !double.IsFinite(Values[i]) || !double.IsFinite(Values[i - 1])) return null;
        // Stepped holds the earlier value until the next sample arrives.
        return Stepped ? Values[i - 1] : Values[i - 1] + (Values[i] - Values[i - 1]) * (t - Times[i - 1]) / dt;
    }
}

public sealed record GpsSample(
    double T,
    double Lat,
    double Lon,
    double Speed)
{
    public double Altitude { get; init; }
    public int Satellites { get; init; }
    public double PosAccuracy { get; init; }
    public double SpeedAccuracy { get; init; }

    public double? Course { get; init; }
}

public sealed class XrkSession
{
    public string Driver { get; set; } = "";
    public string Track { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string Championship { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";

    public List<XrkLap> Laps { get; set; } = new();
    public List<TelemetryChannel> Channels { get; set; } = new();
    public List<GpsSample> Gps { get; set; } = new();

    public IEnumerable<XrkLap> TimedLaps => Laps.Where(l => l.Kind == LapKind.Timed);
    /// <summary>
    /// Null when there are no timed laps; short laps never count as best.
    /// </summary>
    public XrkLap? BestLap => TimedLaps.OrderBy(l => l.Duration).FirstOrDefault();

    // A copy with only data swapped in keeps the metadata exactly as the session had it.
    public XrkSession CopyWith(List<TelemetryChannel>? channels = null, List<GpsSample>? gps = null) =>
        new()
        {
            Driver = Driver, Track = Track, Vehicle = Vehicle,
            Championship = Championship, Date = Date, Time = Time,
            Laps = Laps, Channels = channels ?? Channels, Gps = gps ?? Gps,
        };

    public TelemetryChannel? Channel(string id) => Channels.FirstOrDefault(c => c.Id == id);
}
