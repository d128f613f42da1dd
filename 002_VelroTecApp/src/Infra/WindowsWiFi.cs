using VelroTec.Core.Dash;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;

namespace VelroTec.App.Infra;

/// <summary>
/// Implementação Windows do scanner de Wi-Fi sobre Windows.Devices.WiFi:
/// varredura sob demanda, conexão (com senha quando a rede é protegida),
/// consulta da rede atual e desconexão.
/// </summary>
public sealed class WindowsWiFi : IWiFiScanner
{
    WiFiAdapter? _adapter;
    // Adapter obtido uma vez e reaproveitado entre varredura e conexão.
    async Task<WiFiAdapter> Adapter()
    {
        // Only a successful lookup is cached; a denied access or missing adapter throws and is
        // retried on the next call.
        if (_adapter is not null) return _adapter;
        // Pede permissão ao SO antes de listar os adapters.
        var status = await WiFiAdapter.RequestAccessAsync();
        if (status != WiFiAccessStatus.Allowed)
            throw new WiFiException(WiFiFailure.AccessRevoked, status.ToString());
        var adapters = await WiFiAdapter.FindAllAdaptersAsync();
        var a = adapters.FirstOrDefault();
        if (a is null) throw new WiFiException(WiFiFailure.NoInterface);
        return _adapter = a;
    }

    // SSID da rede em que a máquina está conectada agora,
    // ou null se não há Wi-Fi conectado.
    public async Task<string?> CurrentSsidAsync()
    {
        try
        {
            var adapter = await Adapter();
            var profile = await adapter.NetworkAdapter.GetConnectedProfileAsync();
            // Wired or no profile yields null rather than an SSID, so callers cannot tell "not on
            // Wi-Fi" from "no connection".
            return profile?.IsWlanConnectionProfile == true
                ? profile.WlanConnectionProfileDetails.GetConnectedSsid()
                : null;
        }
        catch (Exception ex) { Log.Write("wifi: rede atual: " + ex.Message); return null; }
    }

    public async Task<List<WiFiNetwork>> ScanAsync()
    {
        var adapter = await Adapter();
        await adapter.ScanAsync();   // força uma varredura nova
        return Report(adapter)
            .Select(n => new WiFiNetwork(n.Ssid, (int)n.NetworkRssiInDecibelMilliwatts,
                                         Secured: Secured(n)))
            .GroupBy(n => n.Ssid)            // vários APs com o mesmo nome
            .Select(g => g.OrderByDescending(n => n.Rssi).First())   // fica o mais forte
            .ToList();
    }

    /// <summary>
    /// Hidden networks with an empty SSID are dropped, so they can never be listed or joined.
    /// </summary>
    static IEnumerable<WiFiAvailableNetwork> Report(WiFiAdapter a) =>
        a.NetworkReport.AvailableNetworks.Where(n => !string.IsNullOrEmpty(n.Ssid));

    // Rede aberta = sem autenticação ou Open 802.11; o resto pede senha.
    static bool Secured(WiFiAvailableNetwork n) =>
        n.SecuritySettings.NetworkAuthenticationType is
            not NetworkAuthenticationType.None
            and not NetworkAuthenticationType.Open80211;

    public async Task JoinAsync(WiFiNetwork network, string? password)
    {
        var adapter = await Adapter();
        // Picks the strongest access point for the SSID, matching the one ScanAsync showed.
        var target = Report(adapter)
            .OrderByDescending(n => n.NetworkRssiInDecibelMilliwatts)
            .FirstOrDefault(n => n.Ssid == network.Ssid);
        if (target is null)
        {
            // A rede não está no relatório atual: um scan fresco + re-leitura
            // antes de desistir.
            await adapter.ScanAsync();
            target = Report(adapter)
                .OrderByDescending(n => n.NetworkRssiInDecibelMilliwatts)
                .FirstOrDefault(n => n.Ssid == network.Ssid);
        }
        if (target is null)
            throw new WiFiException(WiFiFailure.NetworkNotFound, network.Ssid);

        WiFiConnectionResult r;
        // A null password always takes the no-credential path, even for a protected network; a
        // password given for an open network is ignored.
        if (password is null || !Secured(target))
        {
            // Manual reconnection means the OS will not rejoin this network on its own later.
            r = await adapter.ConnectAsync(target, WiFiReconnectionKind.Manual);
        }
        else
        {
            r = await adapter.ConnectAsync(target, WiFiReconnectionKind.Manual,
                new PasswordCredential { Password = password });
        }
        switch (r.ConnectionStatus)
        {
            case WiFiConnectionStatus.Success: return;
            case WiFiConnectionStatus.InvalidCredential:
                throw new WiFiException(WiFiFailure.InvalidCredential);
            case WiFiConnectionStatus.NetworkNotAvailable:
                // A network that vanished between scan and connect reports the same failure as one
                // never found.
                throw new WiFiException(WiFiFailure.NetworkNotFound, network.Ssid);
            case WiFiConnectionStatus.AccessRevoked:
                throw new WiFiException(WiFiFailure.AccessRevoked);
            case WiFiConnectionStatus.UnsupportedAuthenticationProtocol:
                throw new WiFiException(WiFiFailure.Unsupported);
            case WiFiConnectionStatus.Timeout:
                throw new WiFiException(WiFiFailure.Timeout);
            default:
                throw new WiFiException(WiFiFailure.JoinFailed, r.ConnectionStatus.ToString());
        }
    }

    public async Task DisconnectAsync()
    {
        // Leaving is best effort: errors are logged and swallowed, so callers never see them.
        try { (await Adapter()).Disconnect(); }
        catch (Exception ex) { Log.Write("wifi: sair da rede: " + ex.Message); }
    }
}
