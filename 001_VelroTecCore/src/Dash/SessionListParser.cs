using System.Buffers.Binary;
using System.Text;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

/// <summary>
/// The dash's session listing.
/// </summary>
public static class SessionListParser
{
    /// <summary>
    /// Fields are read in the order the call writes them, so the reads must not be reordered. The
    /// best lap number is narrowed from 64 to 32 bits.
    /// </summary>
    public static List<DashSession> Parse(byte[] bytes) => Nucleo.Nucleo.Value(Op.SessionList, w => w.Data(bytes), r => r.List(x =>
    {
        var driver = x.Str();
        var size = x.I64();
        var date = x.Str();
        var time = x.Str();
        var laps = x.Int();
        var best = x.OptI64();
        return new DashSession(driver, size, date, time, laps,
            best.HasValue ? (int)best.Value : null,
            x.OptI64(), x.Str(), x.Str());
    }));

    /// <summary>
    /// The listing written in the application's own export format. Columns the
    /// dash cannot supply are left empty or fixed (the finished output is 20
    /// columns).
    /// </summary>
    public static string Csv(IEnumerable<DashSession> sessions)
    {
        // The header row and each data row end in CRLF, and every row has 20 fields. Fields are
        // not quoted, so a comma in a name or track shifts the columns after it.
        var b = new StringBuilder("name,size,date,hour,nlap,nbest,best,pilota,track_name,veicolo,campionato,venue_type,mode,trk_type,motivolap,maxvel,device,track_lat,track_lon,test_dur\r\n");
        foreach (var s in sessions)
        {
            _ = b.Append(string.Join(',', s.FileName, s.Size, s.Date, s.Time, s.Laps, s.BestLapNumber?.ToString() ?? "", s.BestLapMs?.ToString() ?? "", s.Driver, s.Track, "", "", "", "speed", "closed", "stop", "0", "", "0", "0", "0")).Append("\r\n");
        }

        return b.ToString();
    }
}
