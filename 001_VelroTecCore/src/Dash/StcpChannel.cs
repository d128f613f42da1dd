namespace VelroTec.Core.Dash;

/// <summary>Uma conversa STCP sobre uma conexão já aberta: o hello, a listagem e a leitura de um arquivo. Cada
/// transferência é o pedido, até quatro quadros soltos, os cabeçalhos 2569 e 2577 (tamanho e pedaço) e os pedaços,
/// cada um pedido por um ACK com o offset corrente.</summary>
/// <param name="readTimeout">Tempo máximo sem nenhum quadro do painel.</param>
public sealed class StcpChannel(IByteStream stream, TimeSpan readTimeout, CancellationToken ct)
{
    private const int ReceiveSize = 1 << 16;
    private readonly StcpDecoder _decoder = new();
    private long _deadline = long.MaxValue;

    /// <summary>Prazo total, contado a partir de agora, para o que vier depois nesta conexão.</summary>
    public void SetTotalTimeout(TimeSpan total) => _deadline = Environment.TickCount64 + (long)total.TotalMilliseconds;

    /// <summary>Manda o hello e devolve a versão STCP que o painel declara; o eco do próprio hello não conta.</summary>
    public async Task<int?> HelloAsync()
    {
        await Send(AimProtocol.Hello()).ConfigureAwait(false);
        for (var skipped = 0; skipped <= AimProtocol.MaxPreambleFrames; skipped++)
        {
            var f = await Receive(readTimeout).ConfigureAwait(false) ?? throw new DashException(DashErrorKind.HandshakeFailed);
            if (!AimProtocol.IsHelloEcho(f) && AimProtocol.HelloVersion(f) is { } version) return version;
        }
        throw new DashException(DashErrorKind.HandshakeFailed);
    }

    /// <summary>A listagem inteira; um silêncio de <see cref="AimProtocol.ListIdleTimeout"/> também a encerra.</summary>
    public async Task<byte[]> ListTransferAsync(StcpFrame request)
    {
        using var body = new MemoryStream();
        await Transfer(request, AimProtocol.ListIdleTimeout, true, null, c => body.Write(c)).ConfigureAwait(false);
        return body.ToArray();
    }

    /// <summary>Lê um arquivo pedaço a pedaço; devolve os bytes lidos (zero se o painel não tem o arquivo).</summary>
    public async Task<int> ReadTransferAsync(StcpFrame request, int expectedLength, Action<long, long> progress, Action<byte[]> chunk)
    {
        var (read, total) = await Transfer(request, AimProtocol.TransferChunkTimeout, false, progress, chunk).ConfigureAwait(false);
        if (total > 0 && total != expectedLength) DashLog.Write($"tamanho no cabeçalho {total} B, na listagem {expectedLength} B");
        return (int)read;
    }

    private async Task<(long Read, long Total)> Transfer(StcpFrame request, TimeSpan chunkWait, bool silenceEnds,
                                                         Action<long, long>? progress, Action<byte[]> chunk)
    {
        await Send(request).ConfigureAwait(false);
        var first = await Header(AimProtocol.TransferFirstHeaderTimeout, AimProtocol.MaxPreambleFrames).ConfigureAwait(false);
        if (first.U32At(AimProtocol.TransferStageOffset) != AimProtocol.TransferStageFirst)
            throw new DashException(DashErrorKind.ProtocolError, $"estágio {first.U32At(AimProtocol.TransferStageOffset)} no primeiro cabeçalho");
        var second = await Header(AimProtocol.TransferSecondHeaderTimeout, 0).ConfigureAwait(false);
        // Outro estágio que não o 2577 (ou tamanho zero): o painel não tem nada a mandar.
        long total = second.U32At(AimProtocol.TransferTotalSizeOffset) ?? 0;
        if (second.U32At(AimProtocol.TransferStageOffset) != AimProtocol.TransferStageSecond || total == 0) return (0, 0);
        long read = 0;
        await Send(AimProtocol.Ack(AimProtocol.FirstAckOffset)).ConfigureAwait(false);
        while (read < total)
        {
            var f = await Receive(chunkWait).ConfigureAwait(false);
            if (f is null && silenceEnds) break;
            if (f is null) throw new DashException(DashErrorKind.Timeout);
            // Cada pedaço abre com o offset que o ACK pediu.
            if (f.U32At(0) != read) throw new DashException(DashErrorKind.ProtocolError, $"pedaço no offset {f.U32At(0)}, esperado {read}");
            var data = f.Payload[4..];
            chunk(data);
            read += data.Length;
            progress?.Invoke(read, total);
            if (read < total) await Send(AimProtocol.Ack((uint)read)).ConfigureAwait(false);
        }
        return (read, total);
    }

    /// <summary>O próximo cabeçalho de transferência (carga de 64 bytes), pulando até <paramref name="preamble"/> quadros.</summary>
    private async Task<StcpFrame> Header(TimeSpan wait, int preamble)
    {
        for (var skipped = 0; skipped <= preamble; skipped++)
        {
            var f = await Receive(wait).ConfigureAwait(false) ?? throw new DashException(DashErrorKind.Timeout);
            if (f.Payload.Length == AimProtocol.TransferHeaderPayloadLength) return f;
        }
        throw new DashException(DashErrorKind.ProtocolError, "quadros demais antes do cabeçalho da transferência");
    }

    private Task Send(StcpFrame f) => stream.SendAsync(f.Encoded(), ct);

    /// <summary>O próximo quadro, ou null se nada completo chegar em <paramref name="wait"/> (nunca além do prazo de
    /// leitura); passado o prazo total, erro de tempo.</summary>
    private async Task<StcpFrame?> Receive(TimeSpan wait)
    {
        var until = Environment.TickCount64 + (long)(wait < readTimeout ? wait : readTimeout).TotalMilliseconds;
        while (true)
        {
            if (_decoder.Next() is { } f) return f;
            var now = Environment.TickCount64;
            if (now >= _deadline) throw new DashException(DashErrorKind.Timeout);
            var left = Math.Min(until, _deadline) - now;
            if (left <= 0) return null;
            _decoder.Append(await stream.ReceiveAsync(ReceiveSize, TimeSpan.FromMilliseconds(left), ct).ConfigureAwait(false));
        }
    }
}
