using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

/// <summary>Cliente dos painéis AiM pela rede do kart: descobre o aparelho, identifica o modelo, lista e baixa as
/// sessões gravadas.</summary>
public sealed partial class AimDashClient : IDashClient
{
    /// <param name="config">Parâmetros operacionais do cliente.</param>
    /// <param name="transport">Fronteira de transporte — ausente, rede real.</param>
    public AimDashClient(AimClientConfig config, DashTransport? transport = null)
    {
        // Without a transport, the client talks to the real network; tests can inject another
        // boundary here.
        Config = config;
        _transport = transport ?? DashTransport.Network;
    }

    /// <summary>Parâmetros operacionais desta instância (timeouts, discovery em cache, modelo sugerido).</summary>
    public AimClientConfig Config { get; }

    // Uma conversa por vez: o protocolo é de conexão única.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly DashTransport _transport;

    public async Task<DeviceInfo> DeviceInfoAsync(CancellationToken ct = default)
    {
        // A discovery reply cached in the configuration skips the UDP probe; otherwise one 1.5 s
        // probe runs, and no reply leaves everything undiscovered.
        var discovered = Config.Discovered
                         ?? (await _transport
                                 .ProbeUdp(Config.Host, Config.UdpPort, TimeSpan.FromSeconds(1.5), ct)
                                 .ConfigureAwait(false) is { } raw
               ? DiscoveryReply.Parse(raw)
               : null);
        // Modelo: o informado na configuração vence; sem isso, o da sonda; na falta de ambos, desconhecido.
        var model = Config.ModelHint ?? discovered?.Model ?? DeviceModel.Unknown;
        // Only reachable when the hint is absent and the probe reported Unknown itself, so the
        // model stays Unknown.
        if (model == DeviceModel.Unknown && discovered is not null)
            model = discovered.Model;
        var baseInfo = new DeviceInfo(
            discovered?.Name ?? "",
            discovered?.Serial ?? 0,
            discovered?.Firmware ?? "",
            model,
            Config.Host,
            discovered?.WifiConfigName ?? "");
        // Com a identificação em mãos (da configuração ou da sonda), o aperto de mão STCP só informa a versão e é
        // best-effort; sem identificação, uma falha nele sobe para quem chamou.
        try
        {
            // The handshake goes through the gate like any other conversation, so it waits behind
            // a running download or listing.
            var stcp = await WithConnection(ch => ch.HelloAsync(), ct).ConfigureAwait(false);
            return baseInfo with { StcpVersion = stcp };
        }
        catch (Exception) when (discovered is not null && !ct.IsCancellationRequested)
        {
        }
        // Reached only when the handshake failed but the probe had identified the device;
        // cancellation still propagates.
        return baseInfo;
    }

    /// <summary>
    /// Each retry opens a fresh connection and repeats the handshake, since the protocol keeps no
    /// state between conversations.
    /// </summary>
    public Task<List<DashSession>> ListSessionsAsync(CancellationToken ct = default) =>
        Retrying(() => WithConnection(async ch =>
        {
            // Tempo total cobrindo o aperto de mão e a listagem.
            ch.SetTotalTimeout(Config.ListTimeout);
            await ch.HelloAsync();
            return SessionListParser.Parse(await ch.ListTransferAsync(AimProtocol.ListRequest()));
        }, ct), ct);

    /// <summary>Sempre <see langword="false"/>: o estado de gravação não é consultado no aparelho.</summary>
    public Task<bool> IsRecordingAsync(CancellationToken ct = default) => Task.FromResult(false);

    public Task<string> DownloadAsync(DashSession session, Action<long, long>? progress,
                                      CancellationToken ct = default)
    {
        var request = AimProtocol.ReadFileRequest(session.FileName);
        return Retrying(() => WithConnection(async ch =>
        {
            // The listing timeout covers the handshake and the re-listing; the transfer budget
            // starts only afterwards.
            ch.SetTotalTimeout(Config.ListTimeout);
            await ch.HelloAsync();
            // Re-lista para conferir o tamanho atual; se o arquivo não aparecer, vale o tamanho da sessão.
            var listing = await ch.ListTransferAsync(AimProtocol.ListRequest());
            ch.SetTotalTimeout(Config.TransferTimeout);
            // A file that vanished from the listing falls back to the size known when the session
            // was listed.
            var size = SessionListParser.Parse(listing)
                               .FirstOrDefault(s => s.FileName == session.FileName)?.Size
                       ?? session.Size;

            var destination = TempFiles.MakePartPath(session.FileName);
            try
            {
                await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                // Sizes above int.MaxValue are capped, so the expected length passed to the read
                // never overflows.
                var read = await ch.ReadTransferAsync(
                        request,
                        (int)Math.Min(size, int.MaxValue),
                        (received, total) => progress?.Invoke(received, total),
                        chunk => file.Write(chunk));
                // Zero or negative bytes read counts as a missing file, which is not retryable and
                // ends the retries.
                if (read <= 0)
                    // Nada lido: o aparelho negou a leitura ou não tem o arquivo.
                    throw new DashException(DashErrorKind.FileNotFound, session.FileName);
            }
            catch
            {
                // O parcial não pode sobrar, e falhar ao apagá-lo não pode virar um segundo erro.
                try
                {
                    File.Delete(destination);
                }
                catch (IOException)
                {
                }
                // The original exception is rethrown, so Retrying still sees its type and decides
                // whether to repeat.
                throw;
            }
            return destination;
        }, ct), ct);
    }

}

public sealed partial class AimDashClient
{
    /// <summary>Abre a conexão com o aparelho, uma conversa por vez, e roda o corpo sobre um canal STCP.</summary>
    private async Task<T> WithConnection<T>(Func<StcpChannel, Task<T>> body, CancellationToken ct)
    {
        // Waiting on the gate honours cancellation; if it throws, the gate was never taken and
        // finally does not release it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The stream is disposed before the gate is released, so the next conversation never
            // overlaps this connection.
            using var stream = await _transport.Open(Config.Host, Config.TcpPort, Config.ConnectTimeout, ct)
                                            .ConfigureAwait(false);
            return await body(new StcpChannel(stream, Config.ReadTimeout, ct)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Repete a operação em falhas transitórias, com as esperas da configuração; cancelamento e erros não
    /// repetíveis sobem na hora.</summary>
    private async Task<T> Retrying<T>(Func<Task<T>> op, CancellationToken ct)
    {
        // RetryDelays holds one wait per retry: with three delays there are at most four attempts.
        var attempt = 0;
        while (true)
        {
            try
            {
                return await op().ConfigureAwait(false);
            }
            catch (DashException ex) when (!ex.IsRetryable)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is never retried, even when wrapped in a retryable exception path.
                throw;
            }
            catch (Exception ex)
            {
                // An empty RetryDelays means a single attempt with no retries.
                if (ct.IsCancellationRequested || attempt >= Config.RetryDelays.Length)
                {
                    DashLog.Write("sem mais tentativas: " + ex.Message);
                    throw;
                }
                var wait = Config.RetryDelays[attempt++];
                DashLog.Write($"retry {attempt}/{Config.RetryDelays.Length} em {wait.TotalSeconds:0} s após: {ex.Message}");
                // Cancellation during the wait escapes as OperationCanceledException instead of
                // the last failure.
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
    }
}
