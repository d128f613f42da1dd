/*
 * Describes one recorded session file and derives an identity, a calendar date, a day-folder name,
 * a start time and best-lap seconds from its date and time strings. Ymd parses the date text anew
 * on each access, and DayFolder and StartDate build on its result. ToJson and FromJson carry the
 * same nine fields under the same keys.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

public sealed record DashSession(
    string FileName, long Size, string Date, string Time, int Laps,
    int? BestLapNumber = null, long? BestLapMs = null, string Driver = "", string Track = "")
{
    /// Identidade estável: nome + data + hora + tamanho.
    public string Id => FileName + "|" + Date + "|" + Time + "|" + Size;

    /// Ano-mês-dia a partir de "dd/mm/yy". Yy: <100→2000+yy.
    public (int Y, int M, int D)? Ymd
    {
        get
        {
            // Each slash-separated part becomes an int or null, so "12/03/24" gives [12, 3, 24],
            // while a part such as "x" gives null and the check below rejects the date.
            var d = Date.Split('/').Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (int?)n : null).ToList();
            if (d.Count != 3 || d.Any(x => x == null)) return null;
            // Years under 100 are taken as 2000s, so 24 becomes 2024 and 2024 stays as it is.
            var yy = d[2]!.Value < 100 ? 2000 + d[2]!.Value : d[2]!.Value;
            static bool Invalid(int? v, int min, int max) => v is null || v < min || v > max;
            // The day is checked only against 1 to 31, not against the length of the month.
            if (Invalid(d[1], 1, 12) || Invalid(d[0], 1, 31)) return null;   // mes/dia fora dos limites => invalido
            return (yy, d[1]!.Value, d[0]!.Value);
        }
    }

    /// Pasta do dia "AAAA-MM-DD", ou "sem-data" se a data não parsear.
    public string DayFolder
    {
        get { var d = Ymd; return d is null ? "sem-data" : $"{d.Value.Y:D4}-{d.Value.M:D2}-{d.Value.D:D2}"; }
    }

    /// Hora de início "HH:MM".
    public string StartHHMM => Time.Length >= 5 ? Time[..5] : Time;

    /// Melhor volta em segundos.
    public double? BestLapSeconds => BestLapMs is { } ms ? ms / 1000.0 : null;

    /// Data/hora de início como DateTime local (hora "HH:mm:ss").
    public DateTime? StartDate
    {
        get
        {
            if (Ymd is not (var y, var m, var d)) return null;
            var p = Time.Split(':').Select(s => int.TryParse(s, out var n) ? n : 0).ToList();
            // The date is built from the first of the month plus extra days, so a day past the
            // month's end such as 31/04 rolls into the next month instead of throwing. Time parts
            // that are not numbers count as zero.
            try { return new DateTime(y, m, 1, 0, 0, 0, DateTimeKind.Local).AddDays(d - 1).AddHours(p.Count > 0 ? p[0] : 0).AddMinutes(p.Count > 1 ? p[1] : 0).AddSeconds(p.Count > 2 ? p[2] : 0); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }

    public string ToJson() => new JObj()
        .Str("fileName", FileName).Int("size", Size).Str("date", Date).Str("time", Time).Int("laps", Laps)
        .OptInt("bestLapNumber", BestLapNumber).OptInt("bestLapMs", BestLapMs)
        .Str("driver", Driver).Str("track", Track)
        .ToString();

    /// <summary>
    /// bestLapMs is read as a double and cast to long, so a fractional value is truncated toward
    /// zero.
    /// </summary>
    public static DashSession FromJson(JsonElement e) => new(
        JRead.ReqS(e, "fileName"), JRead.L(e, "size"),
        JRead.S(e, "date"), JRead.S(e, "time"), JRead.I(e, "laps"),
        JRead.OptI(e, "bestLapNumber"), JRead.Get(e, "bestLapMs") is { } m ? (long)m.GetDouble() : null,
        JRead.S(e, "driver"), JRead.S(e, "track"));
}
