/*
 * Keeps a local database in step with a remote account. It holds the login session in a secret
 * store keyed by the server base, wraps account calls with token renewal, and runs a background
 * loop of sync cycles. CloudCore starts and drives each cycle: it returns steps that carry an HTTP
 * request, a new session, a reload or sign-out flag, or a final result, and this class performs
 * the requests and feeds the answers back until a result arrives. A one-slot semaphore lets only
 * one cycle run at a time. SyncSoon debounces local changes, Nap waits between rounds, and Wake
 * cuts a wait short. State, Pending, Failures and Profile change as cycles end, and StateChanged
 * tells listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Nuvem;

/// Sincronização do banco local com a conta na nuvem: login, perfil e o ciclo
/// de envio e recebimento, com espera entre as tentativas.
public sealed class CloudSync : IDisposable
{
    private readonly LocalDatabase _bank;
    /// <summary>
    /// Passed to CloudCore.StartCycle together with the database folder.
    /// </summary>
    private readonly string _root;
    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    /// <summary>
    /// Null means signed out. SetSession mirrors every change into the secret store.
    /// </summary>
    private CloudSession? _session;
    /// <summary>
    /// Volatile because callers on other threads set it while the running SyncNow reads it to
    /// decide whether to repeat its cycle.
    /// </summary>
    private volatile bool _again;
    /// <summary>
    /// Three separate tokens: the background loop, the pending debounce delay, and the current wait
    /// between loop rounds, which Wake cancels.
    /// </summary>
    private CancellationTokenSource? _loop;
    private CancellationTokenSource? _soon;
    private CancellationTokenSource? _nap;
    /// <summary>
    /// Result code of the last full cycle, fed to the scheduler in NextWait. It is null after Wake
    /// and is then sent as 255.
    /// </summary>
    private byte? _lastEnd;
    /// <summary>
    /// Stays null until the first Network call, so the first report never counts as coming back
    /// online.
    /// </summary>
    private bool? _wasOnline;
    /// <summary>
    /// Cycle reloads the profile once this is more than 50 seconds old.
    /// </summary>
    private DateTime _profileAt = DateTime.MinValue;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public int Pending { get; private set; }
    public DateTime? LastSync { get; private set; }
    public int MissingFiles { get; private set; }
    public CloudProfile? Profile { get; private set; }
    public string? Notice { get; private set; }
    public string? Email => _session?.Email ?? Profile?.Email;
    public bool SignedIn => _session is not null;
    public CloudConfig? Config { get; private set; }
    public CloudState State { get; private set; } = new CloudState.Off();
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Debounce { get; set; } = TimeSpan.FromSeconds(3);
    public bool Online { get; private set; } = true;
    public string? AppVersion { get; set; }
    public int Failures { get; private set; }
    public DateTime? NextAttempt { get; private set; }
    public DateTime? LastAttempt { get; private set; }

    public event Action? RemoteChange;
    public event Action? StateChanged;
    public Action<string>? Log { get; set; }

    public CloudSync(LocalDatabase bank, string root, CloudConfig? config, ISecretStore secrets, HttpClient? http = null)
    {
        _bank = bank;
        _root = root;
        _secrets = secrets;
        // Without an injected client, redirects are not followed automatically and the client's
        // own timeout is disabled.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        Config = config;
        _session = Stored(config);
        RefreshState();
    }

    /// Sessão guardada para o servidor; a que não se lê mais é apagada.
    private CloudSession? Stored(CloudConfig? config)
    {
        // The stored session is keyed by config.Base. No config or no stored text gives no
        // session.
        if (config is null || _secrets.Get(config.Base) is not { } text) return null;
        var session = CloudSession.From(text);
        // Text that no longer parses is deleted so it is not read again on the next start or
        // server switch.
        if (session is null) _secrets.Delete(config.Base);
        return session;
    }

    private void SetSession(CloudSession? session)
    {
        _session = session;
        if (Config is null) return;
        if (session is not null) _secrets.Set(session.Text, Config.Base);
        else _secrets.Delete(Config.Base);
    }

    private void RefreshState()
    {
        // Pending is the second item of the database summary. A database error keeps the previous
        // count.
        try { Pending = _bank.Summary().Item2; } catch (BancoException) { }
        // Off without a server and SignedOut without a session. Idle replaces only Off or
        // SignedOut, so Syncing, Failed and Offline survive a refresh.
        if (Config is null) State = new CloudState.Off();
        else if (_session is null) State = new CloudState.SignedOut();
        else if (State is CloudState.Off or CloudState.SignedOut) State = new CloudState.Idle();
        StateChanged?.Invoke();
    }

    private void Set(CloudState state)
    {
        State = state;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Every account call reads the server through this and fails with a Refused error when none is
    /// configured.
    /// </summary>
    private CloudConfig Cfg => Config ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.Refused, "Sem servidor da nuvem configurado.");

    public void Configure(CloudConfig? config)
    {
        // An equal config returns early, so the session and profile are kept.
        if (config == Config) return;
        Config = config;
        // Switching servers loads that server's own stored session and drops the old profile.
        _session = Stored(config);
        Profile = null;
        RefreshState();
    }

    private async Task SignedInWith(CloudSession session)
    {
        SetSession(session);
        Notice = null;
        RefreshState();
        // A successful login always runs a sync before returning.
        await SyncNow();
    }

    public async Task SignIn(string email, string password)
    {
        var result = await CloudCore.Account(_http, Cfg, "entrar", null, new[] { email, password });
        if (result.Session is null) throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "Entrada sem login.");
        await SignedInWith(result.Session);
    }

    public async Task<bool> CreateAccount(string email, string password)
    {
        // Unlike SignIn, an answer without a session returns false instead of throwing, and the
        // class stays signed out.
        var session = (await CloudCore.Account(_http, Cfg, "criar_conta", null, new[] { email, password })).Session;
        if (session is null) return false;
        await SignedInWith(session);
        return true;
    }

    public Task RequestCode(string email)
        => CloudCore.Account(_http, Cfg, "pedir_codigo", null, new[] { email, "1" });

    public Task RecoverPassword(string email)
        => CloudCore.Account(_http, Cfg, "recuperar_senha", null, new[] { email });

    public async Task Confirm(string email, string code, CodeKind kind)
    {
        // Any kind other than SignIn or SignUp is sent as "recovery".
        var type = kind switch
        {
            CodeKind.SignIn => "email",
            CodeKind.SignUp => "signup",
            _ => "recovery",
        };
        var result = await CloudCore.Account(_http, Cfg, "confirmar_codigo", null, new[] { email, code, type });
        if (result.Session is null) throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "Código sem login.");
        await SignedInWith(result.Session);
    }

    public Task SetPassword(string password) => Authed("nova_senha", password);

    public async Task SignOut()
    {
        if (Config is { } config && _session is { } session)
        {
            // The server sign-out is best effort. A NucleoException is ignored so the local
            // session below is still cleared.
            try { await CloudCore.Account(_http, config, "sair", session.Text, Array.Empty<string>()); }
            catch (NucleoException) { }
        }
        SetSession(null);
        Profile = null;
        RefreshState();
    }

    public async Task LoadProfile()
    {
        // Failures are only logged, so Cycle and VerifyTotp can call this without handling errors.
        // Without a session it does nothing.
        if (_session is null) return;
        try
        {
            var json = (await Authed("perfil")).Json;
            if (json is not null && CloudProfile.FromJson(json) is { } profile)
            {
                Profile = profile;
                _profileAt = DateTime.Now;
                StateChanged?.Invoke();
            }
        }
        catch (NucleoException e)
        {
            Log?.Invoke("nuvem: perfil: " + e.Message);
        }
    }

    public async Task SaveName(string name)
    {
        // Unlike LoadProfile, errors from the server propagate to the caller.
        var json = (await Authed("salvar_nome", name)).Json;
        if (json is not null && CloudProfile.FromJson(json) is { } profile)
        {
            Profile = profile;
            StateChanged?.Invoke();
        }
    }

    public async Task DeleteAccount(string email)
    {
        // The session is cleared only after the server call succeeds. If Authed throws, the caller
        // stays signed in.
        await Authed("excluir_conta", email);
        SetSession(null);
        Profile = null;
        Notice = "Conta excluída. Os dados deste computador continuam aqui.";
        RefreshState();
    }

    /// <summary>
    /// A missing JSON body is returned as the text "null". Factors below uses "[]" instead.
    /// </summary>
    public async Task<string> Rpc(string name, string body = "{}")
        => (await Authed("rpc", name, body)).Json ?? "null";

    public async Task<string> CloudFunction(string name, string body)
        => (await Authed("funcao", name, body)).Json ?? "null";

    public async Task<List<CloudFactor>> Factors()
        => CloudFactor.List((await Authed("fatores")).Json ?? "[]");

    /// Cadastro de um app autenticador; os cadastros não confirmados saem antes.
    public async Task<TotpEnrollment> EnrollTotp(string name = "VelroTec")
    {
        // Any factor whose status is not "verified" is removed first. A failed removal is ignored
        // so enrollment still goes ahead.
        foreach (var factor in await Factors())
        {
            if (factor.Status == "verified") continue;
            try { await Authed("fator_remover", factor.Id); }
            catch (NucleoException) { }
        }
        return TotpEnrollment.FromJson((await Authed("fator_criar", name)).Json ?? "{}")
            ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "Cadastro do app autenticador sem QR.");
    }

    public async Task VerifyTotp(string factorId, string code)
    {
        // The challenge id is the "id" property of the answer. When it is absent, an empty string
        // is sent as the challenge.
        var challenge = JsonDocument.Parse((await Authed("fator_desafio", factorId)).Json ?? "{}")
            .RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
        var session = (await Authed("fator_verificar", factorId, challenge ?? "", code)).Session;
        if (session is null) throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "Segunda etapa sem login.");
        // The verified session replaces the current one, and the profile is reloaded for it.
        SetSession(session);
        await LoadProfile();
    }

    public Task RemoveFactor(string id) => Authed("fator_remover", id);

    /// Baixa só do próprio servidor, e sem trocar https por http.
    internal async Task<byte[]?> DownloadSigned(string url)
    {
        // Rejects relative URLs and hosts that differ from the server's host, ignoring case. It
        // also rejects a non-https link when the server uses https, so with an http server, http
        // links on the same host are accepted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link)
            || (link.Scheme != "https" && Cfg.Url.Scheme == "https")
            || !string.Equals(link.Host, Cfg.Url.Host, StringComparison.OrdinalIgnoreCase))
            return null;
        var (status, body, _) = await CloudCore.Perform(_http, new CloudRequest("GET", url, new List<(string, string)>(), Array.Empty<byte>(), 600u));
        // Only a 2xx status returns the body. Every other status gives null.
        return status >= 200 && status < 300 ? body : null;
    }

    public bool UpdateRequired => AppConfig.OlderThan(AppVersion, Profile?.Config?.GetValueOrDefault("versao_minima"));

    /// Aviso geral do perfil: texto e cor.
    public (string, string)? GeneralNotice
    {
        get
        {
            var config = Profile?.Config;
            // A missing or empty text means no notice. The colour defaults to "laranja".
            if (config?.GetValueOrDefault("aviso_texto") is not { Length: > 0 } text) return null;
            return (text, config.GetValueOrDefault("aviso_cor") ?? "laranja");
        }
    }

    /// Chamada com login; o token vencido é renovado e a chamada repetida uma vez.
    private async Task<CloudCore.Result> Authed(string action, params string[] args)
    {
        var config = Cfg;
        // Without a session, callers get an Expired error, the same kind that Renew reacts to.
        var session = _session ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.Expired, "Entre na conta.");
        // A session already near expiry is renewed before the call rather than after a rejection.
        if (session.Expiring) session = await Renew(session, config);
        try
        {
            return await CloudCore.Account(_http, config, action, session.Text, args);
        }
        catch (Exception e) when (CloudErrors.Kind(e) == CloudError.Expired)
        {
            session = await Renew(session, config);
            return await CloudCore.Account(_http, config, action, session.Text, args);
        }
    }

    private async Task<CloudSession> Renew(CloudSession session, CloudConfig config)
    {
        try
        {
            var renewed = (await CloudCore.Account(_http, config, "renovar", session.Text, Array.Empty<string>())).Session
                ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "Renovação sem login.");
            SetSession(renewed);
            return renewed;
        }
        catch (Exception e) when (CloudErrors.Kind(e) == CloudError.Expired)
        {
            // Logs out only if the current session still belongs to the user being renewed, so a
            // login as someone else made meanwhile is not cleared. The error is rethrown either
            // way.
            if (_session?.UserId == session.UserId) LoggedOut(e.Message);
            throw;
        }
    }

    private void LoggedOut(string message)
    {
        Log?.Invoke("nuvem: login recusado (" + message + ")");
        SetSession(null);
        Profile = null;
        Notice = "Sua sessão terminou. Entre de novo; nada do que está neste computador foi apagado.";
        RefreshState();
    }

    public void Start()
    {
        // Calling it again while running does nothing. Each round runs SyncNow, then waits either
        // for the scheduler's delay or for Interval.
        if (_loop is not null) return;
        _bank.Changed += SyncSoon;
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await SyncNow();
                if (ct.IsCancellationRequested) break;
                await Nap(NextWait() ?? Interval, ct);
            }
        });
    }

    public void Stop()
    {
        _bank.Changed -= SyncSoon;
        // Cancels the loop, the debounce and the current wait. A cycle already in progress is not
        // interrupted and finishes on its own.
        _loop?.Cancel();
        _loop = null;
        _soon?.Cancel();
        _soon = null;
        _nap?.Cancel();
        _nap = null;
        NextAttempt = null;
    }

    /// Espera até a próxima tentativa, calculada pelo núcleo a partir do último
    /// resultado e das falhas seguidas.
    public TimeSpan? NextWait()
    {
        // 255 stands for "no previous result", which is the case at start and after Wake.
        var code = _lastEnd ?? (byte)255;
        // Whole seconds, at least 1. For example, an Interval of 0.4 s is sent as 1 and the
        // default of 30 s as 30.
        var interval = (uint)Math.Max(1d, Math.Round(Interval.TotalSeconds));
        var failures = (uint)Failures;
        try
        {
            var (count, seconds) = Nucleo.Nucleo.Call<(uint, uint)>(Op.CicloAgenda, w =>
            {
                w.U8(code);
                w.U32(failures);
                w.U32(interval);
            }, r => (r.U32(), r.U32()));
            // The core returns the updated count of consecutive failures, which replaces Failures.
            // A zero delay gives null, and the loop then uses Interval.
            Failures = (int)count;
            return seconds != 0 ? TimeSpan.FromSeconds(seconds) : null;
        }
        catch (NucleoException)
        {
            // If the core call fails, Failures is left unchanged and the plain Interval is used.
            return Interval;
        }
    }

    private async Task Nap(TimeSpan wait, CancellationToken loop)
    {
        // Linked to the loop token, so either Stop (loop cancel) or Wake (nap cancel) ends the
        // wait early.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(loop);
        _nap = cts;
        NextAttempt = DateTime.Now + wait;
        StateChanged?.Invoke();
        try { await Task.Delay(wait, cts.Token); }
        catch (TaskCanceledException) { }
        // Clears the field only if no newer wait has replaced it.
        if (_nap == cts) _nap = null;
        NextAttempt = null;
    }

    public void Wake()
    {
        // Clears the previous result and failure count so the next scheduling starts from scratch.
        _lastEnd = null;
        Failures = 0;
        if (_nap is { } nap)
        {
            nap.Cancel();
            return;
        }
        // A running loop that is not waiting is in the middle of a cycle, so nothing more is done.
        // Without a loop, one cycle is run directly.
        if (_loop is null) _ = SyncNow();
    }

    /// Janela ativada: sincroniza, a não ser que já tenha tentado há menos de um minuto.
    public void Activated()
    {
        if (State is CloudState.Syncing) return;
        // For example, a last attempt 40 seconds ago is skipped, while one 70 seconds ago leads to
        // Wake.
        if (LastAttempt is { } last && DateTime.Now - last < TimeSpan.FromMinutes(1)) return;
        Wake();
    }

    public void Network(bool online)
    {
        var previous = _wasOnline;
        _wasOnline = online;
        Online = online;
        StateChanged?.Invoke();
        // Wakes only on a change from offline to online.
        if (online && previous == false) Wake();
    }

    /// <summary>
    /// Idle falls to the last case, where the online flag from Network outranks the pending count.
    /// </summary>
    public SyncBadge Badge => State switch
    {
        CloudState.Off or CloudState.SignedOut => SyncBadge.Hidden,
        CloudState.Syncing => SyncBadge.Syncing,
        CloudState.Offline => SyncBadge.Offline,
        CloudState.Failed => SyncBadge.Error,
        _ => !Online ? SyncBadge.Offline : Pending > 0 ? SyncBadge.Pending : SyncBadge.UpToDate,
    };

    public string BadgeTooltip
    {
        get
        {
            var text = Badge switch
            {
                SyncBadge.Hidden => "",
                SyncBadge.UpToDate => "Em dia",
                SyncBadge.Syncing => "Sincronizando",
                SyncBadge.Pending => Pending == 1 ? "1 mudança esperando envio" : $"{Pending} mudanças esperando envio",
                SyncBadge.Offline => "Sem conexão",
                _ => "Erro na sincronização",
            };
            // Appends the time of the last successful sync, for example "Em dia · 14:05". The
            // hidden badge stays empty.
            return text != "" && LastSync is { } at ? $"{text} · {at:HH:mm}" : text;
        }
    }

    public void Dispose() => Stop();

    /// Mudança local: atualiza a contagem e sincroniza depois de uma pausa curta.
    public void SyncSoon()
    {
        // The count and event update even when signed out, but a sync is scheduled only with a
        // session.
        try { Pending = _bank.Summary().Item2; } catch (BancoException) { }
        StateChanged?.Invoke();
        if (_session is null) return;
        // Each change cancels the previous delay, so a burst of changes closer together than
        // Debounce causes one sync, Debounce after the last change.
        _soon?.Cancel();
        var cts = _soon = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(Debounce, cts.Token); }
            catch (TaskCanceledException) { return; }
            await SyncNow();
        });
    }

    /// Um ciclo por vez; quem chega durante um ciclo pede outro e espera ele acabar.
    public async Task SyncNow()
    {
        // Tries the gate without waiting. A caller that finds it taken sets _again, waits for the
        // running cycle to finish and returns without running its own. For example, three calls
        // during one cycle lead to exactly one more cycle.
        if (!await _gate.WaitAsync(0))
        {
            _again = true;
            await _gate.WaitAsync();
            _gate.Release();
            return;
        }
        try
        {
            do
            {
                // Reset before each cycle so any request that arrives during it triggers another
                // round.
                _again = false;
                await Cycle(null);
            } while (_again);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> EnsureFile(string sha)
    {
        // Waits for the gate instead of asking for a repeat, then runs a cycle limited to one
        // file. It returns true only when that cycle ends with code 0 and nothing missing.
        await _gate.WaitAsync();
        try
        {
            var end = await Cycle(sha);
            return end is not null && end.State == 0 && end.Missing == 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CloudCore.End?> Cycle(string? onlyFile)
    {
        var config = Config;
        // With no server or no session, nothing is attempted and LastAttempt stays unchanged.
        if (config is null || _session is not { } start)
        {
            RefreshState();
            return null;
        }
        LastAttempt = DateTime.Now;
        // A version block is checked again after one profile reload, in case the minimum version
        // changed. If it still applies, the cycle fails with code 3 without contacting the sync
        // service. Single-file cycles skip this check.
        if (onlyFile is null && UpdateRequired)
        {
            await LoadProfile();
            if (UpdateRequired)
            {
                _lastEnd = 3;
                Set(new CloudState.Failed("Atualize o VelroTec para continuar sincronizando."));
                return null;
            }
        }
        Set(new CloudState.Syncing());
        long id = 0;
        CloudCore.End end;
        try
        {
            var (cycle, step) = CloudCore.StartCycle(_bank.Folder, _root, config, start.Text, true, onlyFile);
            id = cycle;
            while (true)
            {
                // Compares the current user with the user at cycle start, so a login change during
                // the cycle does not adopt or drop the wrong session.
                var same = _session?.UserId == start.UserId;
                if (step.NewSession is { } fresh && same && CloudSession.From(fresh) is { } renewed)
                    SetSession(renewed);
                // Lets listeners reload their data after the cycle applied remote changes.
                if (step.Reload) RemoteChange?.Invoke();
                // A sign-out from the core applies only to the same user. "renovação recusada" is
                // the fallback message.
                if (step.SignOut && same) LoggedOut(step.End?.Message ?? "renovação recusada");
                if (step.End is { } finished)
                {
                    end = finished;
                    break;
                }
                // A step with neither a result nor a request ends the cycle as code 3, keeping the
                // current Pending.
                if (step.Request is not { } request)
                {
                    end = new CloudCore.End(3, "passo vazio", 0, 0, 0, 0, Pending);
                    break;
                }
                var (status, body, error) = await CloudCore.Perform(_http, request);
                // Each HTTP answer, including a transport error, goes back to the core, which
                // returns the next step.
                step = CloudCore.Answer(id, status, body, error);
            }
        }
        catch (Exception e) when (e is NucleoException or BancoException or IOException or UnauthorizedAccessException)
        {
            // A cycle that had already started in the core is cancelled there.
            if (id != 0) CloudCore.Cancel(id);
            Log?.Invoke("nuvem: " + e.Message);
            // Only full cycles record a failure for the scheduler, so a failed EnsureFile does not
            // lengthen the loop's wait.
            if (onlyFile is null) _lastEnd = 3;
            Set(new CloudState.Failed(e.Message));
            RefreshState();
            return null;
        }

        if (onlyFile is null) _lastEnd = end.State;
        Pending = end.Pending;
        MissingFiles = end.Missing;
        // Codes: 0 is success, 1 is offline, and 2 is failure, or SignedOut if the session was
        // dropped during the cycle. Any other code is logged and treated as failure.
        switch (end.State)
        {
            case 0:
                State = new CloudState.Idle();
                LastSync = DateTime.Now;
                break;
            case 1:
                State = new CloudState.Offline(end.Message);
                break;
            case 2:
                State = _session is not null ? new CloudState.Failed(end.Message) : new CloudState.SignedOut();
                break;
            default:
                Log?.Invoke("nuvem: " + end.Message);
                State = new CloudState.Failed(end.Message);
                break;
        }
        // RefreshState reads Pending from the database again, so end.Pending is kept only when
        // that read fails.
        RefreshState();
        if (end.State == 0 && _session is not null
            && (Profile is null || end.Sent + end.Received > 0 || DateTime.Now - _profileAt > TimeSpan.FromSeconds(50)))
            await LoadProfile();
        return end;
    }
}
