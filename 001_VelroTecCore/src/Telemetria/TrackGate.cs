namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

/// <summary>
/// The finish line and the starting gate.
/// </summary>
public sealed record TrackGate(double X, double Y, double Dx, double Dy, double HalfWidth, double Station)
{
    /// <summary>The gate through a point, along a direction normalised to unit length.</summary>
    public static TrackGate Make(double x, double y, double dx, double dy, double halfWidth = 15.0, double station = 0.0)
    {
        // The floor keeps a zero direction from dividing by zero; such a gate keeps a zero-length
        // normal.
        double n = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-12);
        return new TrackGate(x, y, dx / n, dy / n, halfWidth, station);
    }

    /// <summary>A gate whose direction is already a unit vector, taken as given.</summary>
    internal static TrackGate Unit(double x, double y, double dx, double dy, double halfWidth, double station)
        => new(x, y, dx, dy, halfWidth, station);

    /// <summary>The gate across a path at a station, its crossing direction along the path there.</summary>
    /// <remarks>Direction is taken across three metres either side of the station; null where the
    /// path is too short, or those points lie no more than half a metre apart.</remarks>
    public static TrackGate? On(LapTrace line, double station, double halfWidth = 15.0)
    {
        // Needs more than three samples and over six metres so the three-metre points either side
        // can differ.
        if (line.X.Length <= 3 || line.Length <= 6.0) return null;
        var (x, y) = line.PointAtDistance(station);
        // Near the ends the points are clamped to the path, so the sampled span is shorter there.
        var (ax, ay) = line.PointAtDistance(Math.Max(0.0, station - 3.0));
        var (bx, by) = line.PointAtDistance(Math.Min(line.Length, station + 3.0));
        // Under half a metre between the sample points, the direction is too poorly defined to
        // orient a gate.
        return Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) <= 0.5 ? null
            : Make(x, y, bx - ax, by - ay, halfWidth, station);
    }

    /// <summary>Signed distance along the normal, zero on the line.</summary>
    public double Along(double px, double py) => (px - X) * Dx + (py - Y) * Dy;

    /// <summary>Alongside, signed.</summary>
    public double Lateral(double px, double py) => -(px - X) * Dy + (py - Y) * Dx;

    /// <summary>Metres travelled at each track crossing, forward, within the half-width.</summary>
    /// <remarks>Interpolated at the crossing, every gap assumed shorter than
    /// <paramref name="maxStep"/>.</remarks>
    public double[] Crossings(double[] xs, double[] ys, double maxStep = 60.0)
        => Nucleo.Value(Op.Crossings, w => { Codec.Gate(w, this); w.F64s(xs); w.F64s(ys); w.F64(maxStep); }, r => r.F64s());
}
