using System;
using System.Threading.Tasks;
using VelroTec.Core.Dash;
using Windows.Devices.Geolocation;

namespace VelroTec.App.Infra
{
    /// <summary>Location do Windows (UWP) para o CLIENTE. GPS do PC.</summary>
    public sealed class WindowsLocation : ILocationAuthorizing
    {
        /// <summary>
        /// Holds the enum default until the first Ask completes; Apply updates it only when the
        /// value differs.
        /// </summary>
        public LocationAuthorization Status { get; private set; }

        /// <summary>Dispara quando o status muda (passou o prompt). Na thread da UI.</summary>
        public Action? OnChange { get; set; }

        /// <summary>
        /// Captured when the instance is constructed, so build it on the UI thread if OnChange must
        /// run there; when null, Apply runs on whichever thread finishes Ask.
        /// </summary>
        private readonly System.Threading.SynchronizationContext? _ui = System.Threading.SynchronizationContext.Current;

        /// <summary>
        /// The request is started without being awaited, so Status can still be the default when
        /// the constructor returns.
        /// </summary>
        public WindowsLocation()
        {
            // Já foi decidida?
            Check();
        }

        public void Check()
        {
            // Pede (e na primeira vez mostra o prompt do Windows). Se já respondido, devolve o valor.
            RequestAuthorization();
        }

        public void RequestAuthorization()
            => Ui.Forget(Ask());

        private async Task Ask()
        {
            LocationAuthorization status;
            try
            {
                var r = await Geolocator.RequestAccessAsync();
                status = r switch
                {
                    GeolocationAccessStatus.Allowed => LocationAuthorization.Authorized,
                    GeolocationAccessStatus.Denied => LocationAuthorization.Denied,
                    _ => LocationAuthorization.Authorized,
                };
            }
            catch (Exception ex)
            {
                Log.Write("localização: " + ex.Message);
                status = LocationAuthorization.Authorized;
            }

            // Volta pra thread da UI.
            if (_ui == null || System.Threading.SynchronizationContext.Current == _ui)
                Apply(status);
            else
                _ui.Post(_ => Apply(status), null);
        }

        private void Apply(LocationAuthorization status)
        {
            // Repeated checks that give the same answer neither log nor raise OnChange.
            if (status == Status) return;
            Status = status;
            Log.Write($"localização: {status}");
            OnChange?.Invoke();
        }

        /// <summary>Abre o painel de Privacidade → Localização do Windows.</summary>
        public void OpenSystemSettings()
            => Ui.Forget(Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-location")).AsTask());
    }
}
