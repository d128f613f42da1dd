// Dublê (stand-in) de um painel AiM MyChron no Wi-Fi, para rodar a descoberta, a listagem e o download sem o
// aparelho. Escuta só em 127.0.0.1: responde à sonda UDP "aim-ka" com serial e nome, e no TCP fala STCP: o hello
// (versão 9), a listagem (CSV) e a leitura de arquivos, servindo os .xrk da pasta que recebe.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelroTec.Core.Dash;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.Stubs.MyChron;

public sealed class MyChronDash(string folder, uint serial = MyChronDash.DefaultSerial, string name = MyChronDash.DefaultName,
                                int tcpPort = 0, int udpPort = 0) : IDisposable
{
    public const uint DefaultSerial = 6013123;
    public const string DefaultName = "MyChron Dublê";
    /// <summary>O "não tenho": estágio que o painel põe no cabeçalho quando não há o que mandar.</summary>
    private const uint StageEmpty = 2589;

    private readonly CancellationTokenSource _stop = new();
    private readonly List<Socket> _open = new();
    private TcpListener? _tcp;
    private UdpClient? _udp;
    private int _served;

    public int TcpPort { get; private set; }
    public int UdpPort { get; private set; }

    /// <summary>Bytes de dados por pedaço; o MyChron 6 usa 65.472, o Solo 2 32.704.</summary>
    public int Stride { get; set; } = AimProtocol.ChunkSize;

    /// <summary>Espera antes de cada pedaço (um Wi-Fi lento).</summary>
    public TimeSpan ChunkDelay { get; set; }

    /// <summary>Pedaços de arquivo ou listagem já mandados.</summary>
    public int ChunksServed => Volatile.Read(ref _served);

    public void Start()
    {
        _tcp = new TcpListener(IPAddress.Loopback, tcpPort);
        _tcp.Start();
        TcpPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _ = Discovery(_udp, _stop.Token);
        _ = Accept(_tcp, _stop.Token);
    }

    /// <summary>Para de responder: fecha a escuta e as conexões abertas.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _tcp?.Stop();
        _udp?.Dispose();
        lock (_open) foreach (var s in _open) s.Dispose();
    }

    private async Task Discovery(UdpClient udp, CancellationToken ct)
    {
        var reply = new DiscoveryReply("127.0.0.1", name, "2.46.16", serial, $"AiM-MYC6-{serial}").Encoded();
        try
        {
            while (true)
            {
                var probe = await udp.ReceiveAsync(ct);
                if (probe.Buffer.AsSpan().StartsWith(AimProtocol.DiscoveryProbe)) await udp.SendAsync(reply, probe.RemoteEndPoint, ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    private async Task Accept(TcpListener tcp, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var s = await tcp.AcceptSocketAsync(ct);
                lock (_open) _open.Add(s);
                _ = Serve(s, ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    /// <summary>Uma conexão: hello, comandos (listar, ler arquivo) e os ACKs, cada um pedindo o pedaço do offset.</summary>
    private async Task Serve(Socket s, CancellationToken ct)
    {
        var decoder = new StcpDecoder();
        var buffer = new byte[1 << 16];
        byte[]? body = null;
        try
        {
            using (s)
                while (await s.ReceiveAsync(buffer, SocketFlags.None, ct) is var n and > 0)
                {
                    decoder.Append(buffer.AsSpan(0, n));
                    while (decoder.Next() is { } f)
                    {
                        if (f.SamePayload(AimProtocol.HelloPayload))
                            await Send(s, new StcpFrame(StcpTag.Stcp, [0, 0, 0, 0, 6, AimProtocol.SupportedStcpVersion, 0, 0]), ct);
                        else if (AimProtocol.DecodeCommand(f.Payload) is { } c && AimProtocol.ReadOnlyCommands.Contains(c.Command))
                        {
                            body = c.Command == AimProtocol.ListSessions ? Encoding.UTF8.GetBytes(SessionListParser.Csv(Sessions())) : FileBytes(c.Text);
                            await Send(s, Header(c.Command, AimProtocol.TransferStageFirst, 0), ct);
                            await Send(s, Header(c.Command, body is null ? StageEmpty : AimProtocol.TransferStageSecond, body?.Length ?? 0), ct);
                        }
                        else if (f.Payload.Length == 4 && body is not null && f.U32At(0) is { } offset && offset < body.Length)
                        {
                            await Task.Delay(ChunkDelay, ct);
                            var take = Math.Min(Stride, body.Length - (int)offset);
                            await Send(s, new StcpFrame(StcpTag.Stcp, [.. f.Payload, .. body.AsSpan((int)offset, take)]), ct);
                            Interlocked.Increment(ref _served);
                        }
                        // Comando desconhecido: o painel não responde.
                    }
                }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
        finally { lock (_open) _open.Remove(s); }
    }

    private static Task Send(Socket s, StcpFrame f, CancellationToken ct) => s.SendAsync(f.Encoded(), SocketFlags.None, ct).AsTask();

    private StcpFrame Header(DashCommand command, uint stage, int size)
    {
        var p = new byte[AimProtocol.TransferHeaderPayloadLength];
        BitConverter.TryWriteBytes(p.AsSpan(8), command.Op);
        BitConverter.TryWriteBytes(p.AsSpan(10), command.Sub);
        BitConverter.TryWriteBytes(p.AsSpan(AimProtocol.TransferTotalSizeOffset), size);
        BitConverter.TryWriteBytes(p.AsSpan(AimProtocol.TransferChunkSizeOffset), Stride);
        BitConverter.TryWriteBytes(p.AsSpan(AimProtocol.TransferStageOffset), stage);
        return new StcpFrame(StcpTag.Stcp, p);
    }

    /// <summary>O arquivo pedido ("1:/mem/nome"), se for um .xrk da pasta.</summary>
    private byte[]? FileBytes(string path)
    {
        var file = path.StartsWith(AimProtocol.FilePathPrefix, StringComparison.Ordinal) ? path[AimProtocol.FilePathPrefix.Length..] : "";
        var full = Path.Combine(folder, file);
        return file.Length > 0 && Path.GetFileName(file) == file && file.EndsWith(".xrk", StringComparison.OrdinalIgnoreCase) && File.Exists(full)
            ? File.ReadAllBytes(full) : null;
    }

    /// <summary>As sessões da pasta, a mais nova primeiro: data, hora, voltas e piloto do próprio .xrk; de um arquivo
    /// que não se lê, a data do arquivo.</summary>
    private List<DashSession> Sessions() => Directory.GetFiles(folder, "*.xrk").Select(path =>
    {
        var file = new FileInfo(path);
        XrkSession? x = null;
        try { x = XrkReader.Read(path); }
        catch (Exception e) when (e is XrkException or InvalidOperationException or VelroTec.Core.Nucleo.NucleoException) { }
        // O .xrk traz "MM/DD/YY"; o painel lista "DD/MM/YYYY".
        var date = x is not null && DateTime.TryParseExact(x.Date, "MM/dd/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : file.LastWriteTime;
        var best = x?.BestLap;
        return new DashSession(file.Name, file.Length, date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            x?.Time is { Length: > 0 } t ? t : file.LastWriteTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            x?.Laps.Count ?? 0, best?.Number, best is null ? null : (long)Math.Round(best.Duration * 1000), x?.Driver ?? "", x?.Track ?? "");
    }).OrderByDescending(s => s.StartDate).ToList();
}
