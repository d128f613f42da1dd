using VelroTec.Core.Formato;
using System.Text.Json;

namespace VelroTec.Core.Database
{
    /// <summary>
    /// A user-placed corner-name marker: anchored at a lat/lon so it travels with the track.
    /// </summary>
    public sealed record CornerLabel(double Lat, double Lon, string Name)
    {
        /// <summary>
        /// Keys are "lat", "lon" and "name"; FromJson reads the same three, so a label written here
        /// reads back unchanged.
        /// </summary>
        public string ToJson() => new JObj().Num("lat", this.Lat).Num("lon", this.Lon)
            .Str("name", this.Name).ToString();

        public static CornerLabel FromJson(JsonElement e) => new(
            Lat: JRead.D(e, "lat"), Lon: JRead.D(e, "lon"), Name: JRead.S(e, "name"));
    }
}
