// Stand-in do Alfano 6: o painel que fala por Bluetooth LE não existe fora da pista, então este
// IAlfanoLink em memória faz o papel dele. Guarda uma imagem da memória com algumas sessões
// (diretório no bloco 15, entradas nos blocos seguintes, cabeçalho e registros na flash, tabelas de
// voltas à parte) nos layouts que as ops Alfano do núcleo leem (ver 003_kart_nucleo/src/alfano.rs),
// confere a soma dos quadros, exige o PIN e larga o link quando o PIN está errado.
using System.Buffers.Binary;
using System.Text;
using VelroTec.Core.Dash;

namespace VelroTec.Stubs.Alfano;

/// <summary>Uma amostra como o Alfano grava: ms desde o início, lat/lon ×1e7, velocidade ×100 km/h, rpm,
/// temperatura ×10 °C e satélites.</summary>
public sealed record AlfanoSample(uint Ms, int Lat, int Lon, ushort SpeedKmh100, ushort Rpm, short TempDeci, byte Satellites);

/// <summary>Uma sessão gravada: data DD/MM/AAAA, hora, pista, piloto, os tempos das voltas em ms (saída,
/// cronometradas, entrada) e as amostras.</summary>
public sealed record AlfanoRun(string Date, string Time, string Track, string Driver, uint[] LapsMs, AlfanoSample[] Samples)
{
    public int TimedLaps => LapsMs.Length - 2;
}

public sealed class AlfanoStandIn : IAlfanoLink
{
    public const string DeviceId = "F0E1D2C3B4A5";
    /// <summary>Onde ficam as tabelas de voltas, longe das sessões.</summary>
    public const int LapArea = 0x80000;
    const int Header = 512, Sample = 20, LapRecord = 4 * 82, FirstEntry = AlfanoDirectory.Block + 1;

    public string Name => "ALFANO-999999986";
    public string Pin { get; set; } = AlfanoProtocol.DefaultPin;
    public IReadOnlyList<AlfanoRun> Runs { get; }
    /// <summary>Estraga as respostas de leitura (bloco e páginas), como um rádio ruim.</summary>
    public Func<byte[], byte[]>? Mangle { get; set; }

    readonly byte[][] _blocks = Enumerable.Range(0, 256).Select(_ => Erased(128)).ToArray();
    readonly byte[] _memory;
    bool _connected, _open;

    public AlfanoStandIn(IReadOnlyList<AlfanoRun>? runs = null)
    {
        Runs = runs ?? Demo();
        var body = new List<byte>();
        var tables = new List<byte>();
        for (var i = 0; i < Runs.Count; i++)
        {
            var r = Runs[i];
            var s = new byte[Header + r.Samples.Length * Sample];
            Text(s, 0, 10, r.Date); Text(s, 10, 8, r.Time); Text(s, 18, 32, r.Track); Text(s, 50, 32, r.Driver);
            W32(s, 82, (uint)(body.Count + s.Length));
            for (var j = 0; j < r.Samples.Length; j++)
            {
                var (x, p) = (r.Samples[j], Header + j * Sample);
                W32(s, p, x.Ms); W32(s, p + 4, (uint)x.Lat); W32(s, p + 8, (uint)x.Lon);
                W16(s, p + 12, x.SpeedKmh100); W16(s, p + 14, x.Rpm); W16(s, p + 16, (ushort)x.TempDeci);
                s[p + 18] = x.Satellites;
            }
            var e = _blocks[FirstEntry + i];
            W32(e, 0, (uint)body.Count); W32(e, 4, (uint)(LapArea + tables.Count)); W16(e, 8, (ushort)r.TimedLaps);
            W32(e, 10, r.TimedLaps > 0 ? r.LapsMs[1..^1].Min() : 0);
            var t = new byte[(r.LapsMs.Length * LapRecord + 255) / 256 * 256];
            for (var k = 0; k < r.LapsMs.Length; k++) W32(t, k * LapRecord, r.LapsMs[k]);
            body.AddRange(s);
            tables.AddRange(t);
        }
        var d = _blocks[AlfanoDirectory.Block];
        W16(d, 0, (ushort)Runs.Count); W16(d, 2, FirstEntry); W32(d, 4, (uint)body.Count);
        _memory = Erased(LapArea + tables.Count);
        body.CopyTo(_memory);
        tables.CopyTo(_memory, LapArea);
    }

    /// <summary>Três sessões em duas pistas; cada volta é um círculo de 60 m de raio, a 5 Hz.</summary>
    static List<AlfanoRun> Demo() =>
    [
        Run("16/03/2024", "10:15:00", "Granja Viana", "Ana", [48000, 41230, 40870, 41510, 52000]),
        Run("16/03/2024", "11:40:30", "Granja Viana", "Bruno", [47000, 40990, 40450, 50000]),
        Run("17/03/2024", "09:05:10", "Interlagos", "Ana", [45000, 42010, 41880, 41700, 55000]),
    ];

    static AlfanoRun Run(string date, string time, string track, string driver, uint[] laps)
    {
        var samples = new List<AlfanoSample>();
        uint t0 = 0;
        foreach (var lap in laps)
        {
            for (uint ms = 0; ms < lap; ms += 200)
            {
                var a = 2 * Math.PI * ms / lap;
                samples.Add(new AlfanoSample(t0 + ms, (int)((-23.5 + 60 * Math.Sin(a) / 111_320) * 1e7),
                    (int)((-46.8 + 60 * Math.Cos(a) / 102_000) * 1e7), (ushort)(2 * Math.PI * 60 * 360_000 / lap),
                    (ushort)(9000 + 3000 * Math.Sin(3 * a)), (short)(550 + (t0 + ms) / 1000), 12));
            }
            t0 += lap;
        }
        return new(date, time, track, driver, laps, [.. samples]);
    }

    public Task<List<(string Id, string Name)>> ScanAsync(TimeSpan duration, CancellationToken ct = default) =>
        Task.FromResult(new List<(string, string)> { (DeviceId, Name) });

    public bool IsConnected(string id) => _connected && id == DeviceId;

    public string Serial(string id) => Name[AlfanoProtocol.NamePrefix.Length..];

    public Task ConnectAsync(string id, CancellationToken ct = default)
    {
        if (id != DeviceId) throw new AlfanoException(AlfanoErrorKind.NotConnected);
        _connected = true;
        _open = false;
        return Task.CompletedTask;
    }

    public void Disconnect(string id) => _connected = _open = false;

    public Task<byte[]> SendAsync(string id, byte[] frame, int expected, TimeSpan timeout, CancellationToken ct = default)
    {
        if (!IsConnected(id)) throw new AlfanoException(AlfanoErrorKind.NotConnected);
        // Quadro com soma errada, ou leitura antes do PIN: o aparelho fica calado.
        if (frame.Length != AlfanoProtocol.FrameSize || Sum(frame.AsSpan(0, frame.Length - 1)) != frame[^1]
            || !_open && frame[0] != 0x2D)
            throw new AlfanoException(AlfanoErrorKind.Timeout);
        var a = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(1));
        byte[] reply;
        switch (frame[0])
        {
            case 0x2D:
                _open = Encoding.UTF8.GetString(frame, 1, 256).TrimEnd('\0') == Pin;
                // PIN errado: responde 0 e larga o link.
                if (!_open) _connected = false;
                return Task.FromResult(new[] { (byte)(_open ? 255 : 0) });
            case 0x36:
                return Task.FromResult(Encoding.ASCII.GetBytes("ALFANO6 STANDIN\0"));
            case 0x2B:
                reply = Checked(a < 256 ? _blocks[a] : Erased(128));
                break;
            case 0x17:
                reply = [.. Enumerable.Range(0, frame[5]).SelectMany(p => Checked(Page(a + (long)p * 256)))];
                break;
            default:
                throw new AlfanoException(AlfanoErrorKind.Timeout);
        }
        return Task.FromResult(Mangle?.Invoke(reply) ?? reply);
    }

    byte[] Page(long address)
    {
        var p = Erased(256);
        if (address < _memory.Length)
            Array.Copy(_memory, address, p, 0, Math.Min(256, _memory.Length - address));
        return p;
    }

    static byte[] Checked(byte[] data) => [.. data, Sum(data)];

    static byte Sum(ReadOnlySpan<byte> b)
    {
        byte s = 0;
        foreach (var x in b) s += x;
        return s;
    }

    static byte[] Erased(int n) => Enumerable.Repeat((byte)0xFF, n).ToArray();

    static void Text(byte[] b, int at, int size, string s)
    {
        var t = Encoding.UTF8.GetBytes(s);
        Array.Copy(t, 0, b, at, Math.Min(size, t.Length));
    }

    static void W16(byte[] b, int at, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), v);

    static void W32(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), v);
}
