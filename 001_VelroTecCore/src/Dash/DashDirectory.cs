using System.Globalization;
using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

/// <summary>Os MyChron ao alcance pelo Wi-Fi, a contraparte do <see cref="AlfanoFinder"/>: a sonda UDP no endereço
/// do painel e um cliente por aparelho, guardado entre as buscas.</summary>
/// <param name="currentSsid">Rede Wi-Fi atual; na rede de um painel ("AiM-MYC6-…") o modelo vem do nome dela.</param>
/// <param name="config">Endereço, portas e prazos dos clientes; ausente, o ponto de acesso do painel.</param>
public sealed class DashDirectory(Func<Task<string?>> currentSsid, AimClientConfig? config = null)
{
    private readonly AimClientConfig _config = config ?? new AimClientConfig();
    private readonly Dictionary<string, AimDashClient> _cache = new();

    /// <summary>Duração de cada sonda.</summary>
    public TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(1.5);

    public async Task<IEnumerable<IDashClient>> ClientsAsync()
    {
        var raw = await DashTransport.Network.ProbeUdp(_config.Host, _config.UdpPort, ProbeTimeout, CancellationToken.None);
        if ((raw is null ? null : DiscoveryReply.Parse(raw)) is not { } reply) return [];
        string? ssid = null;
        try
        {
            ssid = await currentSsid();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            DashLog.Write($"mychron: rede atual indisponível ({e.Message})");
        }
        var model = ssid is not null ? DeviceModelText.FromIdentifier(ssid) : DeviceModel.Unknown;
        var key = reply.Serial != 0 ? reply.Serial.ToString(CultureInfo.InvariantCulture) : _config.Host;
        lock (_cache)
        {
            // O mesmo cliente enquanto o painel responder igual: a loja guarda o estado dele pelo objeto.
            if (!_cache.TryGetValue(key, out var client) || client.Config.Discovered != reply)
                _cache[key] = client = new AimDashClient(_config with
                {
                    Discovered = reply,
                    ModelHint = model != DeviceModel.Unknown ? model : _config.ModelHint,
                });
            return [client];
        }
    }
}
