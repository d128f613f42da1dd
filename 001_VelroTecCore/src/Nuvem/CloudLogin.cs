namespace VelroTec.Core.Nuvem;

using VelroTec.Core.Nucleo;

/// <summary>The door: entering, creating and claiming accounts.</summary>
public sealed class CloudLogin
{
    public const string SessionEnded = "Sua sessão terminou. Entre de novo; nada do que está neste computador foi apagado.";

    readonly ISecretStore _secrets;
    readonly HttpClient _http;

    public CloudConfig Config { get; }

    public CloudSession? Session { get; private set; }

    public CloudLogin(CloudConfig config, ISecretStore secrets, HttpClient? http = null)
    {
        Config = config;
        _secrets = secrets;
        // Redirects are not followed and the timeout is infinite, so when no client is passed in,
        // neither a redirect nor a time limit ends a request.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        string? stored = StoredSession;
        // A session stored on an earlier run is restored at construction, before any network call.
        Session = stored is null ? null : CloudSession.From(stored);
    }

    public string? StoredSession => _secrets.Get(Config.Base);

    /// <summary>
    /// The session is kept in memory and in the secret store together, under the cloud's base
    /// address, so a restart picks it up again.
    /// </summary>
    void Keep(CloudSession s)
    {
        Session = s;
        _secrets.Set(s.Text, Config.Base);
    }

    static NucleoException NoLogin(string m) => new(NucleoException.Conta, (uint)CloudError.BadResponse, m);

    /// <summary>Open the door with an account that already has a password.</summary>
    public async Task SignIn(string email, string password)
    {
        CloudCore.Result r = await CloudCore.Account(_http, Config, "entrar", null, email.Trim(), password);
        // A sign-in that succeeds but returns no session is turned into the no-login error (domain
        // 7, code 10) instead of leaving the previous session in place.
        Keep(r.Session ?? throw NoLogin("a nuvem não devolveu o login"));
    }

    /// <summary>Create a new account in a single step, with its password.
    /// False when the cloud gave no session back.</summary>
    public async Task<bool> CreateAccount(string email, string password)
    {
        CloudSession? s = (await CloudCore.Account(_http, Config, "criar_conta", null, email.Trim(), password)).Session;
        // No session back is not an error; the caller gets false, and nothing is stored.
        if (s is null)
        {
            return false;
        }
        Keep(s);
        return true;
    }

    public Task RequestCode(string email) =>
        CloudCore.Account(_http, Config, "pedir_codigo", null, email.Trim(), "0");

    public Task RecoverPassword(string email) =>
        CloudCore.Account(_http, Config, "recuperar_senha", null, email.Trim());

    /// <summary>Exchange the six digits for the session and keep it.</summary>
    public async Task Confirm(string email, string code, CodeKind kind)
    {
        // Any kind other than SignIn or SignUp is sent as recovery.
        string k = kind switch { CodeKind.SignIn => "email", CodeKind.SignUp => "signup", _ => "recovery" };
        // The code is reduced to its first six digits before it is sent, so pasted spaces or
        // dashes do not matter.
        CloudCore.Result r = await CloudCore.Account(_http, Config, "confirmar_codigo", null, email.Trim(), Code(code), k);
        Keep(r.Session ?? throw NoLogin("a nuvem não devolveu o login"));
    }

    /// <summary>Set the password of the signed-in account, the recovery flow's last step.</summary>
    public async Task SetPassword(string password)
    {
        // Without a session this fails with domain 7, code 2 before any request is made.
        CloudSession s = Session ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.Expired, "Entre na sua conta primeiro.");
        await CloudCore.Account(_http, Config, "nova_senha", s.Text, password);
    }

    /// <summary>Keep the owner's name in the cloud account; empty is a no, never a mistake.</summary>
    public async Task SaveName(string name)
    {
        CloudSession? s = Session;
        // A missing session or a blank name returns quietly without a request.
        if (s is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        await CloudCore.Account(_http, Config, "salvar_nome", s.Text, name.Trim());
    }

    /// <summary>Forget the machine's session; nothing the shop wrote is touched.</summary>
    public void Forget()
    {
        Session = null;
        _secrets.Delete(Config.Base);
    }

    /// <summary>The three rules a new password must pass.</summary>
    public static (bool Length, bool Letter, bool Number) PasswordChecks(string p) =>
        (p.Length >= 8, p.Any(char.IsLetter), p.Any(char.IsDigit));

    /// <summary>Just the digits, up to six.</summary>
    public static string Code(string s) => new(s.Where(c => c is >= '0' and <= '9').Take(6).ToArray());
}
