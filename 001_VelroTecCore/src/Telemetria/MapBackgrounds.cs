using System.Text;

namespace VelroTec.Core.Telemetria;

/// <summary>O que pode pintar por baixo do traçado no mapa.</summary>
public enum MapBackground { None, Osm, Satellite }

/// <summary>O fundo fica guardado na configuração, com uma palavra estável para a lista nunca se desmanchar.</summary>
public static class MapBackgrounds
{
    /// <summary>
    /// Changing this key loses the choice already saved in every configuration.
    /// </summary>
    public const string Key = "analiseFundoMapa";

    /// <summary>
    /// These words are stored in the configuration, so renaming an enum member is safe but changing
    /// a word breaks saved settings; Parse must stay its inverse.
    /// </summary>
    public static string Raw(this MapBackground b) => b switch
    {
        MapBackground.Osm => "osm",
        MapBackground.Satellite => "satellite",
        _ => "none",
    };

    /// <summary>
    /// Unknown, empty or null text falls back to None, so a corrupted setting only hides the
    /// background.
    /// </summary>
    public static MapBackground Parse(string? raw) => raw switch
    {
        "osm" => MapBackground.Osm,
        "satellite" => MapBackground.Satellite,
        _ => MapBackground.None,
    };

    public static string Title(this MapBackground b) => b switch
    {
        MapBackground.Osm => "Mapa (OpenStreetMap)",
        MapBackground.Satellite => "Satélite",
        _ => "Sem fundo",
    };

    /// <summary>A atribuição que os serviços pedem quando se desenha por baixo dos blocos.</summary>
    public static string? Credit(this MapBackground b) => b == MapBackground.Osm ? "© OpenStreetMap" : null;
}

/// <summary>Uma área do mapa: o centro em graus e a largura e altura em metros.</summary>
public readonly record struct MapRegion(double Lat, double Lon, double Width, double Height)
{
    /// <summary>
    /// Metres in one degree of latitude; one degree of longitude is shortened by the cosine of the
    /// latitude.
    /// </summary>
    public const double MetersPerDegree = 111320;

    public MapRegion Scaled(double k) => this with { Width = Width * k, Height = Height * k };

    /// <summary>A área em quadrado, com 15% de margem, arredondada para cima ao degrau seguinte
    /// (100 m × 1,5^n).</summary>
    public MapRegion Stepped
    {
        get
        {
            // The longest side, padded by 15%, climbs to the next 100 × 1.5^n: 300 m × 1.15 = 345
            // m gives n = 4 and a side of 506.25 m. Sides under 1 m count as 1 m, so the smallest
            // step is 100 m and a region only changes step when it outgrows the current one.
            var side = 100.0 * Math.Pow(1.5, Math.Ceiling(Math.Log(Math.Max(Math.Max(Width, Height), 1) * 1.15 / 100) / Math.Log(1.5)));
            return this with { Width = side, Height = side };
        }
    }

    /// <summary>O deslocamento (leste e norte, em metros) até outra origem — a área de um mapa
    /// desenhado noutra origem mora noutra parte da tela.</summary>
    public (double East, double North) From(MapRegion other) => (
        (Lon - other.Lon) * MetersPerDegree * Math.Cos(other.Lat * Math.PI / 180),
        (Lat - other.Lat) * MetersPerDegree);

    /// <summary>
    /// Replaces the generated record printing with the four fields in fixed order.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Lat = ").Append(Lat).Append(", Lon = ").Append(Lon)
            .Append(", Width = ").Append(Width).Append(", Height = ").Append(Height);
        return true;
    }
}

/// <summary>Ajusta o traçado de uma volta à tela: escala, deslocamento e desvio do mapa, e as
/// conversões entre metros e pixels.</summary>
public sealed class MapFit
{
    public double MinX { get; }
    public double MaxY { get; }
    public double Scale { get; }
    public double OffsetX { get; }
    public double OffsetY { get; }
    public Database.MapOffset Shift { get; } // desvio do mapa, em metros

    MapFit(double minX, double maxY, double scale, double ox, double oy, Database.MapOffset? shift)
    { MinX = minX; MaxY = maxY; Scale = Math.Max(0.01, scale); OffsetX = ox; OffsetY = oy; Shift = shift ?? new(0, 0); }

    /// <summary>Roda o traçado pelo ângulo dado e enquadra-o em fitW × fitH, centrado na tela.</summary>
    public static MapFit Rotated(LapTrace t, double w, double h, double fitW, double fitH, double angle, double margin = 22, double zoom = 1, double panX = 0, double panY = 0, Database.MapOffset? shift = null)
    {
        double rad = angle * Math.PI / 180, a = Math.Cos(rad), b = Math.Sin(rad);

        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity, minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        // Bounds sampled on every other point can miss an extreme by at most one point's spacing.
        for (int i = 0; i < t.X.Length; i += 2) // um ponto em cada dois basta
        {
            // Y is negated before rotation so north points up on the screen, where y grows
            // downwards.
            double x = t.X[i], ny = -t.Y[i];
            double rx = x * a - ny * b, ry = x * b + ny * a;
            minX = Math.Min(minX, rx); maxX = Math.Max(maxX, rx); minY = Math.Min(minY, ry); maxY = Math.Max(maxY, ry);
        }
        // With no points, a unit box keeps the scale finite.
        if (double.IsInfinity(minX)) { minX = 0; maxX = 1; minY = 0; maxY = 1; }
        // Each extent is floored at 1 m so a degenerate line cannot blow up the scale; zoom
        // multiplies after fitting.
        double scale = Math.Min((fitW - 2 * margin) / Math.Max(1, maxX - minX), (fitH - 2 * margin) / Math.Max(1, maxY - minY)) * zoom;
        // Centrado no ponto médio da bounding box e enquadrado na janela disponível.
        double midX = (minX + maxX) / 2, midY = (minY + maxY) / 2;
        // The inverse rotation carries the box centre back into the unrotated frame, so Point maps
        // it to the screen centre (w/2, h/2) plus pan.
        double rMidX = midX * a + midY * b, rMidY = -midX * b + midY * a; // rotação no ponto médio
        return new MapFit(rMidX, -rMidY, scale, w / 2 + panX, h / 2 + panY, shift);
    }

    /// <summary>Sem rotação — para regulagens ou PDF.</summary>
    public static MapFit Plain(LapTrace t, double w, double h, double margin = 22, double zoom = 1, double panX = 0, double panY = 0, Database.MapOffset? shift = null)
    {
        if (t.X.Length == 0) return new(0, 1, 1, 0, 0, shift);
        double minX = t.X.Min(), maxX = t.X.Max(), minY = t.Y.Min(), maxY = t.Y.Max();
        double dx = Math.Max(1, maxX - minX), dy = Math.Max(1, maxY - minY);
        double scale = Math.Max(0.01, Math.Min((w - 2 * margin) / dx, (h - 2 * margin) / dy) * zoom);
        // The line's box is centred in w × h by splitting the spare pixels evenly on both sides.
        return new MapFit(minX, maxY, scale, (w - dx * scale) / 2 + panX, (h - dy * scale) / 2 + panY, shift);
    }

    /// <summary>Com outro deslocamento do mapa.</summary>
    public MapFit WithShift(Database.MapOffset shift) => new(MinX, MaxY, Scale, OffsetX, OffsetY, shift);

    /// <summary>Na tela.</summary>
    public (double X, double Y) Point(double x, double y) => (OffsetX + (x + Shift.East - MinX) * Scale, OffsetY + (MaxY - y - Shift.North) * Scale);

    /// <summary>Na tela para metros.</summary>
    public (double, double) Meters(double px, double py) => ((px - OffsetX) / Scale + MinX - Shift.East, MaxY - Shift.North - (py - OffsetY) / Scale);

    /// <summary>A área que uma tela de w × h mostra: o centro em graus, pela conversão dada, e o
    /// tamanho em metros.</summary>
    public MapRegion Region(double w, double h, Func<double, double, (double Lat, double Lon)> coordinate)
    {
        double width = w / Scale, height = h / Scale;
        // Screen top-left in metres; y grows downwards on screen but northwards in metres, hence
        // the opposite signs.
        double left = MinX - OffsetX / Scale, top = MaxY + OffsetY / Scale;
        var (lat, lon) = coordinate(left + width / 2, top - height / 2);
        return new MapRegion(lat, lon, width, height);
    }
    public MapRegion Region(double w, double h, AnalysisData d) => Region(w, h, d.Coordinate);
    public MapRegion Region(double w, double h, GeoPoint origin) =>
        Region(w, h, (x, y) => (origin.Lat + y / MapRegion.MetersPerDegree, origin.Lon + x / (MapRegion.MetersPerDegree * Math.Cos(origin.Lat * Math.PI / 180))));

    /// <summary>Desloca um ponto para fora do traçado, na direção da normal local.</summary>
    public (double X, double Y) OffsetPoint(double x, double y, double distance, LapTrace t, double gap = 16)
    {
        // Distance is used directly as a sample index and clamped so i−3 and i+3 stay in range.
        int i = Math.Max(3, Math.Min(t.X.Length - 4, (int)distance));
        // Fewer than 8 samples leave no room for the ±3 window, so the point is returned unmoved.
        if (t.X.Length < 8) return Point(x, y);
        var (ax, ay) = Point(t.X[i - 3], t.Y[i - 3]); // antes do trecho
        var (bx, by) = Point(t.X[i + 3], t.Y[i + 3]); // depois do trecho

        var (lx, ly) = Point(x, y);
        double nx = lx - (ax + bx) / 2, ny = ly - (ay + by) / 2;          // do meio da corda até ao ponto
        // A point within half a pixel of the chord midpoint has no usable direction, so the
        // chord's perpendicular is used instead.
        if (Math.Sqrt(nx * nx + ny * ny) < 0.5) { nx = -(by - ay); ny = (bx - ax); } // ponto sobre a corda: usa a perpendicular
        double len = Math.Max(0.001, Math.Sqrt(nx * nx + ny * ny));
        return (lx + nx / len * gap, ly + ny / len * gap);
    }

    /// <summary>Distância ao ponto mais próximo do mapa.</summary>
    public (double Distance, double Pixels) Nearest(LapTrace t, double px, double py)
    {
        int best = 0; double bd = double.PositiveInfinity;
        for (int i = 0; i < t.X.Length; i++)
        {
            var (sx, sy) = Point(t.X[i], t.Y[i]);
            double d = (sx - px) * (sx - px) + (sy - py) * (sy - py);
            if (d < bd) { bd = d; best = i; }
        }
        // The first of equally near samples wins; with no samples the distance is 0 and the pixel
        // distance is infinite.
        return (t.Distance.Length == 0 ? 0 : t.Distance[best], Math.Sqrt(bd));
    }
}
