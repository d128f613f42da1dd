using System.IO.Compression;
using System.Text;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

/// <summary>
/// Writes an <see cref="XrkSession"/> as a MyChron .xrk by the public layout:
/// a CNF with one CHS+CDE per channel, the text tags, then `(M` bursts (evenly spaced channels) or `(S` samples, LAP markers and GPS records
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
            BitConverter.TryWriteBytes(chs.AsSpan(64), Step(c) * 1000); // period µs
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
            for (int k = 0, n; k < c.Times.Length; k += n)
            {
                // (S tc chan value) or (M tc chan count values…)
                n = Step(c) > 0 ? Math.Min(20, c.Times.Length - k) : 1;
                var m = new List<byte> { (byte)'(', (byte)(n > 1 ? 'M' : 'S') };
                m.AddRange(BitConverter.GetBytes(Ms(c.Times[k])));
                m.AddRange(BitConverter.GetBytes((ushort)i));
                if (n > 1) m.AddRange(BitConverter.GetBytes((ushort)n));
                for (int j = k; j < k + n; j++)
                    m.AddRange(c.Stepped ? BitConverter.GetBytes((int)Math.Round(c.Values[j])) : BitConverter.GetBytes((float)c.Values[j]));
                m.Add((byte)')');
                msgs.Add((Ms(c.Times[k]), m.ToArray()));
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

    // Evenly spaced channels go as M bursts of this period (ms); 0 = single S samples.
    static int Step(TelemetryChannel c)
    {
        var ms = c.Times.Select(Ms).ToArray();
        int d = ms.Length > 1 ? ms[1] - ms[0] : 0;
        return d > 0 && ms.Zip(ms.Skip(1)).All(p => p.Second - p.First == d) ? d : 0;
    }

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
