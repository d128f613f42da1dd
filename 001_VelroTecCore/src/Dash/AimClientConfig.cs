using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

/// <summary>Parâmetros operacionais do <see cref="AimDashClient"/>: endereço e portas do painel, prazos e esperas
/// entre tentativas. O padrão é o ponto de acesso do próprio painel.</summary>
public sealed record AimClientConfig
{
    /// <summary>Endereço do painel; o padrão é o do ponto de acesso dele.</summary>
    public string Host { get; init; } = AimProtocol.AccessPointHost;

    public int TcpPort { get; init; } = AimProtocol.TcpPort;
    public int UdpPort { get; init; } = AimProtocol.UdpPort;

    /// <summary>Resposta de descoberta já recebida; presente, a sonda UDP não é repetida.</summary>
    public DiscoveryReply? Discovered { get; init; }

    /// <summary>Modelo informado por quem criou o cliente; vence o da sonda.</summary>
    public DeviceModel? ModelHint { get; init; }

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Tempo máximo sem nenhum byte do painel.</summary>
    public TimeSpan ReadTimeout { get; init; } = new DownloadTimeouts().Inactivity;

    /// <summary>Tempo total do aperto de mão com a listagem.</summary>
    public TimeSpan ListTimeout { get; init; } = new DownloadTimeouts().Listing;

    /// <summary>Tempo total da transferência de um arquivo.</summary>
    public TimeSpan TransferTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Uma espera por nova tentativa; vazio, uma tentativa só.</summary>
    public TimeSpan[] RetryDelays { get; init; } = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];
}
