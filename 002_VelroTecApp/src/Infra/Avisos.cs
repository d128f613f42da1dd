using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace VelroTec.App.Infra;

/// Aviso de download pronto, pela central de notificações do Windows. Register runs
/// the first time something needs to be shown.
public sealed class Avisos : VelroTec.Core.Dash.IDownloadNotifier
{
    /// <summary>
    /// Registration is attempted again on every call until it succeeds once.
    /// </summary>
    private bool _registered;

    /// Granted is whether the registration went through.
    public Task<bool> RequestAuthorizationAsync()
    {
        Register();
        return Task.FromResult(_registered);
    }

    public Task NotifyAsync(string title, string body)
    {
        Register();
        // If registration failed, the notification is dropped without error, and download
        // completion goes unannounced.
        if (!_registered) return Task.CompletedTask;
        try
        {
            AppNotificationManager.Default.Show(new AppNotificationBuilder()
                .AddText(title).AddText(body).BuildNotification());
        }
        catch (Exception e) { Log.Write("aviso: " + e.Message); }
        return Task.CompletedTask;
    }

    private void Register()
    {
        if (_registered) return;
        try
        {
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception e) { Log.Write("aviso: registro falhou: " + e.Message); }
    }

    /// <summary>
    /// Resets the flag even when Unregister throws, because this runs while the app is closing.
    /// </summary>
    public void Unregister()
    {
        if (!_registered) return;
        try { AppNotificationManager.Default.Unregister(); }
        catch (Exception) { /* fechando */ }
        _registered = false;
    }
}
