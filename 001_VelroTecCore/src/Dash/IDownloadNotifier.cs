namespace VelroTec.Core.Dash;

/// Avisa ao terminar um download ou atualização automática
public interface IDownloadNotifier
{
    Task<bool> RequestAuthorizationAsync();

    Task NotifyAsync(string title, string body);
}
