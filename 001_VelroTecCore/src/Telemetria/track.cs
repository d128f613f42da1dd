using System;

namespace VelroTec.Core.Telemetria;

public sealed record GeoPoint(double Lat, double Lon);

/// <summary>Setor: fim em fração 0–1 da volta, na trilha de referência.</summary>
public sealed class TrackSector
{
    /// <summary>
    /// Copy keeps the same Id, so a copy and its source match when compared by Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    /// <summary>
    /// Fraction of the lap, from 0 to 1, where the sector ends.
    /// </summary>
    public double End { get; set; }
    public TrackSector(string name, double end) { Name = name; End = end; }
    public TrackSector Copy() => new(Name, End) { Id = Id };
}
