/*
 * Lists Wi-Fi failure kinds and declares a scanner that reads the current SSID, scans, joins with
 * a password, and disconnects.
 */
namespace VelroTec.Core.Dash;

public enum WiFiFailure { NoInterface, NetworkNotFound, JoinFailed, InvalidCredential, Timeout, AccessRevoked, Unsupported }

public interface IWiFiScanner
{
    Task<string> CurrentSsidAsync();

    Task<List<WiFiNetwork>> ScanAsync();

    Task JoinAsync(WiFiNetwork network, string password);

    Task DisconnectAsync();
}
