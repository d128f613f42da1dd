using System.IO.Compression;
using System.Text;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

/// <summary>
/// Writes an <see cref="XrkSession"/> as a MyChron .xrk by the public layout (shared/notes/formats.md §1):
/// a CNF with one CHS+CDE per channel, the text tags, then `(S` samples, LAP markers and GPS records
/// in time order. Reads back the same when the session starts at time 0, times are whole ms, channel
/// ids are the names in lower case, values fit a float (stepped channels: whole numbers), the first
/// lap is Out, the last In and the others Timed.
/// </summary>
public static class XrkFile
{
    const int Clock = 250_000; // logger ms at session time 0
    const double A = 6378137, E2 = 0.00669437999014;

    public static string Write(string path, XrkSession s)
    {
        var b = Bytes(s);
        if (Path.GetExtension(path).Equals(".xrz", StringComparison.OrdinalIgnoreCase))
        {
            using var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(b);
            b = ms.ToArray();
        }
        File.WriteAllBytes(path, b);
        return path;
    }

    public static byte[] Bytes(XrkSession s)
    {
        var cnf = new MemoryStream();
        for (int i = 0; i < s.Channels.Count; i++)
        {
            var c = s.Channels[i];
            var chs = new byte[112];
            BitConverter.TryWriteBytes(chs.AsSpan(0), (ushort)i);
            chs[12] = (byte)Enumerable.Range(0, 128).FirstOrDefault(q => XrkReader.Unit((byte)q) == c.Unit);
            chs[20] = (byte)(c.Stepped ? 0 : 6); // i32 or f32
            Encoding.ASCII.GetBytes(c.Name.Length > 8 ? c.Name[..8] : c.Name).CopyTo(chs, 24);
            Encoding.ASCII.GetBytes(c.Name.Length > 23 ? c.Name[..23] : c.Name).CopyTo(chs, 32);
            chs[72] = 4;
            Tag(cnf, "CHS ", chs);
            Tag(cnf, "CDE ", [(byte)i, (byte)(i >> 8), 0, 0, 0, 0]);
        }
        var o = new MemoryStream();
        Tag(o, "CNF ", cnf.ToArray());
        var trk = new byte[44];
        Encoding.UTF8.GetBytes(s.Track).CopyTo(trk, 0);
        Tag(o, "TRK ", trk);
        foreach (var (t, v) in new[] { ("RCR ", s.Driver), ("VEH ", s.Vehicle), ("CMP ", s.Championship), ("TMD ", s.Date), ("TMT ", s.Time) })
            Tag(o, t, [.. Encoding.UTF8.GetBytes(v), 0]);

        var msgs = new List<(int Tc, byte[] Msg)>();
        for (int i = 0; i < s.Channels.Count; i++)
        {
            var c = s.Channels[i];
            for (int k = 0; k < c.Times.Length; k++)
            {
                int tc = Ms(c.Times[k]);
                var m = new byte[13];
                m[0] = (byte)'('; m[1] = (byte)'S'; m[12] = (byte)')';
                BitConverter.TryWriteBytes(m.AsSpan(2), tc);
                BitConverter.TryWriteBytes(m.AsSpan(6), (ushort)i);
                if (c.Stepped) BitConverter.TryWriteBytes(m.AsSpan(8), (int)Math.Round(c.Values[k]));
                else BitConverter.TryWriteBytes(m.AsSpan(8), (float)c.Values[k]);
                msgs.Add((tc, m));
            }
        }
        foreach (var l in s.Laps)
        {
            var lap = new byte[20];
            int end = Ms(l.End), dur = end - Ms(l.Start);
            BitConverter.TryWriteBytes(lap.AsSpan(2), (ushort)l.Number);
            BitConverter.TryWriteBytes(lap.AsSpan(4), dur);
            BitConverter.TryWriteBytes(lap.AsSpan(8), dur);
            BitConverter.TryWriteBytes(lap.AsSpan(16), end);
            msgs.Add((end, Tag(new MemoryStream(), "LAP ", lap).ToArray()));
        }
        foreach (var g in s.Gps) msgs.Add((Ms(g.T), Tag(new MemoryStream(), "GPS ", Gps(g)).ToArray()));
        foreach (var m in msgs.OrderBy(m => m.Tc)) o.Write(m.Msg);
        return o.ToArray();
    }

    static int Ms(double t) => Clock + (int)Math.Round(t * 1000);

    // 56 bytes: logger tc + u-blox NAV-SOL (ECEF cm, cm/s); speed km/h, course degrees.
    static byte[] Gps(GpsSample g)
    {
        var r = new byte[56];
        double la = g.Lat * Math.PI / 180, lo = g.Lon * Math.PI / 180;
        double n = A / Math.Sqrt(1 - E2 * Math.Sin(la) * Math.Sin(la));
        double v = g.Speed / 3.6, c = (g.Course ?? 0) * Math.PI / 180, ve = v * Math.Sin(c), vn = v * Math.Cos(c);
        double[] xyz =
        [
            (n + g.Altitude) * Math.Cos(la) * Math.Cos(lo), (n + g.Altitude) * Math.Cos(la) * Math.Sin(lo),
            (n * (1 - E2) + g.Altitude) * Math.Sin(la),
            -Math.Sin(lo) * ve - Math.Sin(la) * Math.Cos(lo) * vn, Math.Cos(lo) * ve - Math.Sin(la) * Math.Sin(lo) * vn,
            Math.Cos(la) * vn,
        ];
        BitConverter.TryWriteBytes(r.AsSpan(0), Ms(g.T));
        BitConverter.TryWriteBytes(r.AsSpan(4), 86_400_000 + Ms(g.T)); // iTOW
        r[14] = 3;
        for (int i = 0; i < 6; i++) BitConverter.TryWriteBytes(r.AsSpan(i < 3 ? 16 + 4 * i : 20 + 4 * i), (int)Math.Round(xyz[i] * 100));
        BitConverter.TryWriteBytes(r.AsSpan(28), (uint)Math.Round(g.PosAccuracy * 100));
        BitConverter.TryWriteBytes(r.AsSpan(44), (uint)Math.Round(g.SpeedAccuracy / 0.036));
        r[51] = (byte)g.Satellites;
        return r;
    }

    // <h token len version > payload < token sum >
    static MemoryStream Tag(MemoryStream o, string token, byte[] payload)
    {
        var t = Encoding.ASCII.GetBytes(token);
        o.Write([(byte)'<', (byte)'h', .. t, .. BitConverter.GetBytes(payload.Length), 0, (byte)'>']);
        o.Write(payload);
        int sum = payload.Sum(b => b);
        o.Write([(byte)'<', .. t, (byte)sum, (byte)(sum >> 8), (byte)'>']);
        return o;
    }
}
