/*
 * Maps auto-download activity and device state to Portuguese status text and a card button for the
 * UI. CardStatus checks a disconnect in progress first, then the store's device state, then
 * availability, and hides the Connect button while auto-download is enabled.
 */
namespace VelroTec.Core.Dash;

public sealed record AlfanoPinRequest(string Name, bool Wrong);

public static class AutoDownloadActivityText
{
    /// <summary>
    /// Only missing location permission is a problem; Scanning is informational.
    /// </summary>
    public static bool IsProblem(this AutoDownloadActivity a) => a == AutoDownloadActivity.NeedsLocationPermission;

    /// <summary>
    /// Null for activities with no message, so callers can show nothing.
    /// </summary>
    public static string? Text(this AutoDownloadActivity a) => a switch
    {
        AutoDownloadActivity.Scanning => "Procurando redes MyChron…",
        AutoDownloadActivity.NeedsLocationPermission => "Precisa de permissão de Localização",
        _ => null,
    };
}

/// A device as the UI renders it.
public sealed record DeviceCardStatus(string Label, CardButton Button)
{
    /// <summary>
    /// These literals must match the labels CardStatus produces, or the card will not show green.
    /// </summary>
    public bool Green => Label is "Disponível" or "Conectando..." or "Desconectando...";
}

public static class DeviceCards
{
    public static DeviceCardStatus CardStatus(this DownloadsStore s, DeviceEntry entry)
    {
        // A disconnect in progress overrides whatever state the store reports.
        if (s.DisconnectingDeviceId == entry.Id)
            return new("Desconectando...", CardButton.Disconnecting);
        var state = s.State(entry);
        return state switch
        {
            DeviceState.Connecting => new("Conectando...", CardButton.Connecting),
            DeviceState.Connected or DeviceState.Downloading or DeviceState.Recording =>
                new(state.Text(), CardButton.Disconnect),
            _ => s.IsAvailable(entry)
                ? new("Disponível", s.AutoDownloadEnabled ? CardButton.None : CardButton.Connect)
                : new(DeviceState.Offline.Text(), CardButton.None),
        };
    }

    /// <summary>
    /// For a discovered dash only the connecting id matters; otherwise it shows as available.
    /// </summary>
    public static DeviceCardStatus CardStatus(this DownloadsStore s, AvailableDash dash) =>
        s.ConnectingDeviceId == dash.Id
            ? new("Conectando...", CardButton.Connecting)
            : new("Disponível", s.AutoDownloadEnabled ? CardButton.None : CardButton.Connect);
}
