/*
 * Holds the whole database as mutable collections, each starting empty so a new instance has no
 * null members, and supplies an integer formatter that ignores the current culture.
 */
using System.Globalization;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

public sealed class DatabaseFile
{
    public Dictionary<string, SessionTags> Tags { get; set; } = new();
    public List<DriverRecord> Drivers { get; set; } = new();
    public List<TrackRecord> Tracks { get; set; } = new();
    public List<ChampionshipRecord> Championships { get; set; } = new();
    public Dictionary<string, HashSet<string>> Dismissed { get; set; } = new();
    public Dictionary<string, List<CornerLabel>> Corners { get; set; } = new();
    public List<TrackMap> Maps { get; set; } = new();
    public Dictionary<string, MapOffset> Offsets { get; set; } = new();
    public Dictionary<string, double> Rotations { get; set; } = new();
    public List<MathChannel> MathChannels { get; set; } = new();
}

internal static class Inv
{
    /// <summary>
    /// Invariant culture keeps the output free of locale-specific formatting, so 1234 becomes
    /// "1234".
    /// </summary>
    public static string S(long v) => v.ToString(CultureInfo.InvariantCulture);
}
