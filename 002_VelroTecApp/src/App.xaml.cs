using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Nuvem;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace VelroTec.App;

/// <summary>
/// Ponto de entrada da janela de sessão. O App decide a tela inicial — entrar ou criar —
/// e, depois disso, a janela de sessão, que é a mesma em todos os papéis.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private Window? _window;
    private CloudLogin? _login;

    private readonly XamlControlsXamlMetaDataProvider _xamlTypes = new();
    public IXamlType GetXamlType(Type type) => _xamlTypes.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _xamlTypes.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _xamlTypes.GetXmlnsDefinitions();

    public App()
    {
        UnhandledException += (_, e) => Log.Write($"erro não tratado: {e.Exception}");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A paleta Laranja: a do Windows (Azul) deixaria estes botões sozinhos na cor errada.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // All five accent shades get the same orange, so hover and pressed states match the
        // resting colour.
        foreach (var key in new[] { "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorDark1", "SystemAccentColorDark2" })
            Resources[key] = Palette.OrangeColor;

        _login = new CloudLogin(Store.CloudSettings, new Cofre("VelroTec · nuvem"));
        Open();
    }

    // Abre uma janela, fecha a anterior só depois — senão o processo termina no meio e a nuvem de quem
    // entra pela primeira vez não chega a configurar (a mesma regra da mudança de papel).
    private void Open(string? notice = null)
    {
        var login = _login!;
        CloudEntry entry;
        // A failure deciding the entry falls back to the sign-in window and shows the error
        // message as its notice.
        try { entry = CloudEntry.Decide(SessionDatabase.DefaultRoot, login.StoredSession); }
        catch (NucleoException e)
        {
            entry = new CloudEntry.SignIn();
            notice = e.Message;
        }

        Window next;
        if (entry is CloudEntry.App inside)
        {
            var session = new MainWindow(Store.Open(inside.Root));
            // Signing out forgets the stored login first, so the reopened window decides on no
            // session and lands on sign-in.
            session.SignedOut += n =>
            {
                login.Forget();
                Open(n);
            };
            // Only a session just created gets the welcome, not one restored from a stored login.
            if (inside.IsNew) session.ShowWelcome();
            next = session;
        }
        else
        {
            var entrada = new EntryWindow(login, notice);
            // After sign-in or create, the decision runs again with the stored session now
            // present.
            entrada.Done += () => Open();
            next = entrada;
        }

        var previous = _window;
        _window = next;
        // Activating the new window before closing the old one keeps at least one window open, so
        // the process never ends during the swap.
        next.Activate();
        previous?.Close();
    }
}
