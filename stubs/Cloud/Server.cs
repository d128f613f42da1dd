// STAND-IN: a small local replacement for the VelroTec cloud, which cannot be had here. It answers
// the requests kart_nucleo builds (conta.rs), in the shape of a Supabase-style service — auth/v1,
// rest/v1/rpc/<name>, functions/v1/<name>, storage/v1 — on 127.0.0.1 only. Sign-in is a plain
// stand-in (PBKDF2-hashed passwords, random tokens with an expiry, codes written to this console
// instead of e-mail, TOTP factors per RFC 6238); storage does the real work: the rows and files
// that sync sends are kept in the folder given, in estado.json and arquivos/<account>/<path>.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VelroTec.CloudStandIn;

public sealed partial class CloudServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly string _folder, _key;
    readonly long _life;
    readonly HashSet<string> _admins;
    readonly Action<string> _print;
    /// <summary>
    /// Drawn anew at every start and never saved, so signed links made before a restart no longer
    /// pass here, while the real service's signed links keep working until their expiry.
    /// </summary>
    readonly byte[] _signKey = RandomNumberGenerator.GetBytes(32);
    readonly object _lock = new();
    readonly Estado _db;

    public string Url { get; }

    CloudServer(WebApplication app, string folder, string key, long life, IEnumerable<string> admins, Action<string> print)
    {
        (_app, _folder, _key, _life, _print) = (app, folder, key, life * 1000, print);
        _admins = admins.Select(a => a.Trim().ToLowerInvariant()).ToHashSet();
        var file = Path.Combine(folder, "estado.json");
        _db = File.Exists(file) ? JsonSerializer.Deserialize<Estado>(File.ReadAllText(file))! : new Estado();
        Url = app.Urls.First();
    }

    /// <summary>Starts on 127.0.0.1 (port 0 = any free one); the state lives in <paramref name="folder"/>.</summary>
    public static async Task<CloudServer> Start(string folder, int port = 0, string key = "chave-local",
        int tokenSeconds = 3600, IEnumerable<string>? admins = null, Action<string>? print = null)
    {
        Directory.CreateDirectory(folder);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        CloudServer? me = null;
        app.Run(ctx => me!.Handle(ctx));
        await app.StartAsync();
        return me = new CloudServer(app, folder, key, tokenSeconds, admins ?? [], print ?? Console.WriteLine);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>How long a used refresh token is still taken, in ms.</summary>
    const long ReuseWindow = 10_000;
    static string Stamp => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>An answer: status and a JSON body (null = none), or raw bytes.</summary>
    sealed record Reply(int Status, JsonNode? Json, byte[]? Bytes = null);

    static Reply Ok(JsonNode? j) => new(200, j ?? JsonValue.Create("ok"));
    static Reply AuthError(int status, string code, string msg) => new(status, new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = msg });
    static Reply RestError(int status, string code, string msg) => new(status, new JsonObject { ["code"] = code, ["message"] = msg });
    static readonly Reply Expired = RestError(401, "PGRST301", "Sessão vencida.");

    async Task Handle(HttpContext ctx)
    {
        var body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);
        Reply r;
        lock (_lock)
        {
            try { r = Route(ctx.Request, body.ToArray()); }
            catch (JsonException) { r = RestError(400, "PGRST102", "Corpo inválido."); }
            if (ctx.Request.Method != "GET") Save();
        }
        ctx.Response.StatusCode = r.Status;
        if (r.Bytes is { } bytes) await ctx.Response.Body.WriteAsync(bytes);
        else if (r.Json is { } j)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(j.ToJsonString());
        }
    }

    void Save()
    {
        var file = Path.Combine(_folder, "estado.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(_db));
        File.Move(file + ".tmp", file, true);
    }

    Reply Route(HttpRequest q, byte[] raw)
    {
        var path = q.Path.Value!.Trim('/');
        // A signed link carries its own permission and no key.
        if (q.Method == "GET" && path.StartsWith("storage/v1/object/sign/sessoes/"))
            return Signed(path["storage/v1/object/sign/sessoes/".Length..], q.Query["token"].ToString());
        // The apikey header must equal the one key given at start; there are no separate anon and
        // service keys carrying a role, as Supabase has.
        if (q.Headers["apikey"].ToString() != _key) return AuthError(401, "no_api_key", "Chave da nuvem inválida.");
        var bearer = q.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
        var tok = _db.Tokens.FirstOrDefault(t => t.Access == bearer && t.Vence > Now && t.Usado == 0);
        var who = tok is null ? null : _db.Contas.FirstOrDefault(c => c.Id == tok.Conta && !c.Desativada);
        var json = raw.Length > 0 && q.ContentType?.StartsWith("application/json") == true
            ? JsonNode.Parse(raw) as JsonObject ?? [] : [];
        var parts = path.Split('/');
        if (path.StartsWith("auth/v1/")) return Auth(q.Method, parts[2..], q.Query["grant_type"].ToString(), json, who, tok);
        // Everything else needs a live session.
        if (who is null || tok is null) return Expired;
        if (path.StartsWith("rest/v1/rpc/") && parts.Length == 4) return Rpc(parts[3], json, who, tok);
        if (path.StartsWith("functions/v1/") && parts.Length == 3) return Function(parts[2], json, who, tok);
        if (path.StartsWith("storage/v1/object/")) return Storage(q.Method, parts[3..], raw, json, who);
        return RestError(404, "PGRST202", "Não existe: " + path);
    }

    // ------------------------------------------------------------------ auth

    Reply Auth(string method, string[] p, string grant, JsonObject j, Conta? who, Token? tok)
    {
        var email = (j["email"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        var acc = _db.Contas.FirstOrDefault(c => c.Email == email);
        switch (method, p[0])
        {
            case ("POST", "token") when grant == "password":
                if (acc is null || !Check(acc.Senha, j["password"]?.GetValue<string>() ?? ""))
                    return AuthError(400, "invalid_credentials", "E-mail ou senha incorretos.");
                if (!acc.Confirmada) return AuthError(400, "email_not_confirmed", "Confirme o e-mail antes de entrar.");
                return SessionFor(acc, false);
            case ("POST", "token") when grant == "refresh_token":
                // A used refresh token is still taken for a few seconds, as two renewals of one
                // session may cross; after that it is refused.
                _db.Tokens.RemoveAll(t => t.Usado > 0 && Now - t.Usado > ReuseWindow);
                var old = _db.Tokens.FirstOrDefault(t => t.Refresh == j["refresh_token"]?.GetValue<string>() && t.Refresh != "");
                var owner = old is null ? null : _db.Contas.FirstOrDefault(c => c.Id == old.Conta);
                if (old is null || owner is null) return AuthError(400, "refresh_token_not_found", "Sua sessão terminou. Entre de novo.");
                if (old.Usado == 0) old.Usado = Now;
                return SessionFor(owner, old.Aal2, old.Sessao);
            case ("POST", "signup"):
                if (acc is { Confirmada: true }) return AuthError(422, "user_already_exists", "Já existe uma conta com este e-mail.");
                if ((acc ?? NewAccount(email, j["password"]?.GetValue<string>() ?? "")) is not { } made)
                    return AuthError(403, "signup_disabled", "Cadastro só por convite.");
                if (acc is not null) acc.Senha = Hash(j["password"]?.GetValue<string>() ?? "");
                SendCode(made.Email, "signup");
                return Ok(UserJson(made));
            case ("POST", "otp"):
                if (acc is null && j["create_user"]?.GetValue<bool>() == true) acc = NewAccount(email, null);
                if (acc is null) return AuthError(400, "user_not_found", "Não há conta com este e-mail.");
                SendCode(acc.Email, acc.Confirmada ? "email" : "signup");
                return Ok(new JsonObject());
            case ("POST", "recover"):
                if (acc is not null) SendCode(acc.Email, "recovery");
                return Ok(new JsonObject());
            case ("POST", "verify"):
                var type = j["type"]?.GetValue<string>() ?? "";
                var code = _db.Codigos.FirstOrDefault(c => c.Email == email && c.Valor == j["token"]?.GetValue<string>()
                    && c.Vence > Now && (c.Tipo == "recovery") == (type == "recovery"));
                if (code is null || acc is null) return AuthError(403, "otp_expired", "Código incorreto ou vencido.");
                _db.Codigos.Remove(code);
                acc.Confirmada = true;
                return SessionFor(acc, false);
        }
        if (who is null || tok is null) return AuthError(401, "bad_jwt", "Sessão vencida.");
        switch (method, p[0], p.Length)
        {
            case ("GET", "user", 1): return Ok(UserJson(who));
            case ("PUT", "user", 1):
                if (j["password"]?.GetValue<string>() is { } pwd) who.Senha = Hash(pwd);
                _db.Tokens.RemoveAll(t => t.Conta == who.Id && t.Usado > 0);
                return Ok(UserJson(who));
            case ("POST", "logout", 1):
                _db.Tokens.RemoveAll(t => t.Sessao == tok.Sessao);
                return new(204, null);
            case ("POST", "factors", 1):
                var f = new Fator(Guid.NewGuid().ToString(), j["friendly_name"]?.GetValue<string>() ?? "", Base32(RandomNumberGenerator.GetBytes(20)));
                who.Fatores.Add(f);
                var uri = $"otpauth://totp/VelroTec:{Uri.EscapeDataString(who.Email)}?secret={f.Segredo}&issuer=VelroTec";
                // No QR encoder here: the picture only spells the secret, to be typed into the app.
                var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"320\" height=\"40\"><text x=\"4\" y=\"26\">{f.Segredo}</text></svg>";
                return Ok(new JsonObject { ["id"] = f.Id, ["type"] = "totp", ["totp"] = new JsonObject { ["qr_code"] = "data:image/svg+xml;utf-8," + svg, ["secret"] = f.Segredo, ["uri"] = uri } });
            case (_, "factors", >= 2) when who.Fatores.FirstOrDefault(x => x.Id == p[1]) is { } fac:
                if (method == "DELETE") { who.Fatores.Remove(fac); return Ok(new JsonObject { ["id"] = fac.Id }); }
                if (p is [_, _, "challenge"])
                {
                    var ch = new Desafio(Guid.NewGuid().ToString(), fac.Id, Now + 300_000);
                    _db.Desafios.Add(ch);
                    return Ok(new JsonObject { ["id"] = ch.Id, ["expires_at"] = ch.Vence / 1000 });
                }
                if (p is [_, _, "verify"])
                {
                    var dc = _db.Desafios.FirstOrDefault(d => d.Id == j["challenge_id"]?.GetValue<string>() && d.Fator == fac.Id && d.Vence > Now);
                    if (dc is null) return AuthError(422, "mfa_challenge_expired", "O desafio venceu; tente de novo.");
                    if (!Totp.Valid(fac.Segredo, j["code"]?.GetValue<string>() ?? "", DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
                        return AuthError(422, "mfa_verification_failed", "Código do app autenticador incorreto.");
                    _db.Desafios.Remove(dc);
                    fac.Status = "verified";
                    _db.Tokens.Remove(tok);
                    return SessionFor(who, true);
                }
                break;
        }
        return AuthError(404, "not_found", "Não existe.");
    }

    /// <summary>A new unconfirmed account, unless sign-up is by invitation and this address has none.</summary>
    Conta? NewAccount(string email, string? password)
    {
        var invite = _db.Convites.FirstOrDefault(c => c.Email == email && c.Usado is null);
        if (_db.Config.GetValueOrDefault("cadastro") == "convite" && invite is null && !_admins.Contains(email)) return null;
        if (invite is not null) invite.Usado = Stamp;
        var c = new Conta { Id = Guid.NewGuid().ToString(), Email = email, Senha = password is null ? "" : Hash(password), Criado = Stamp };
        if (_admins.Contains(email)) c.Papel = "admin";
        _db.Contas.Add(c);
        return c;
    }

    void SendCode(string email, string type)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _db.Codigos.RemoveAll(c => c.Email == email && c.Tipo == type);
        _db.Codigos.Add(new Codigo(email, type, code, Now + 600_000));
        _print($"código para {email} ({type}): {code}");
    }

    Reply SessionFor(Conta c, bool aal2, string? sessao = null)
    {
        if (c.Desativada) return AuthError(400, "user_banned", "Esta conta está desativada.");
        // Both tokens are random hex strings, found by lookup in the saved list rather than the
        // signed JWT that Supabase gives as access token, so a client cannot read claims such as
        // the expiry or the aal level from the token itself.
        var t = new Token(Hex(32), Hex(32), c.Id, Now + _life, aal2) { Sessao = sessao ?? Hex(16) };
        _db.Tokens.Add(t);
        c.UltimoLogin = Stamp;
        return Ok(new JsonObject
        {
            ["access_token"] = t.Access, ["token_type"] = "bearer", ["expires_in"] = _life / 1000,
            ["expires_at"] = t.Vence / 1000, ["refresh_token"] = t.Refresh, ["user"] = UserJson(c),
        });
    }

    static JsonObject UserJson(Conta c) => new()
    {
        ["id"] = c.Id, ["email"] = c.Email, ["created_at"] = c.Criado,
        ["factors"] = new JsonArray(c.Fatores.Select(f => (JsonNode)new JsonObject
            { ["id"] = f.Id, ["friendly_name"] = f.Nome, ["factor_type"] = "totp", ["status"] = f.Status }).ToArray()),
    };

    static string Hex(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant();

    static string Hash(string pwd)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pwd, salt, 50_000, HashAlgorithmName.SHA256, 32));
    }

    static bool Check(string stored, string pwd) => stored.Split(':') is [var s, var h]
        && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(h),
            Rfc2898DeriveBytes.Pbkdf2(pwd, Convert.FromBase64String(s), 50_000, HashAlgorithmName.SHA256, 32));

    static string Base32(byte[] b)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        for (int bits = 0, acc = 0, i = 0; i < b.Length; i++)
        {
            acc = (acc << 8) | b[i];
            for (bits += 8; bits >= 5; bits -= 5) sb.Append(abc[(acc >> (bits - 5)) & 31]);
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ account

    /// <summary>What the account holds: live rows, files and their bytes, and the limit of its plan.</summary>
    JsonObject Profile(Conta c, bool aal2)
    {
        var files = _db.Arquivos.Where(a => a.Conta == c.Id).ToList();
        var plan = Plan(c);
        var mb = long.TryParse(_db.Config.GetValueOrDefault(plan == "pro" ? "limite_pro_mb" : "limite_gratis_mb"), out var l) ? l : plan == "pro" ? 20_000 : 1_000;
        return new JsonObject
        {
            ["email"] = c.Email, ["nome"] = c.Nome, ["papel"] = c.Papel, ["plano"] = plan, ["plano_ate"] = c.PlanoAte,
            ["registros"] = _db.Linhas.Count(x => x.Conta == c.Id && x.Json is not null), ["arquivos"] = files.Count,
            ["bytes"] = files.Sum(a => a.Tamanho), ["limite_bytes"] = mb * 1024 * 1024, ["segunda_etapa"] = aal2,
            ["config"] = new JsonObject(_db.Config.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
        };
    }

    /// <summary>A pro plan past its date is the free plan again.</summary>
    static string Plan(Conta c) => c.Plano == "pro" && (c.PlanoAte is null
        || string.CompareOrdinal(c.PlanoAte, DateTime.UtcNow.ToString("yyyy-MM-dd")) >= 0) ? "pro" : "gratis";

    Reply Rpc(string name, JsonObject j, Conta who, Token tok)
    {
        switch (name)
        {
            case "perfil": return Ok(Profile(who, tok.Aal2));
            case "salvar_nome":
                who.Nome = j["nome"]?.GetValue<string>();
                return Ok(Profile(who, tok.Aal2));
            case "sync_baixar":
                var since = j["desde"]?.GetValue<long>() ?? 0;
                var rows = _db.Linhas.Where(x => x.Conta == who.Id && x.Seq > since).OrderBy(x => x.Seq).Take(500).ToList();
                who.UltimoSync = Stamp;
                return Ok(new JsonObject
                {
                    ["linhas"] = new JsonArray(rows.Select(RowJson).ToArray()),
                    ["cursor"] = rows.Count > 0 ? rows[^1].Seq : since, ["mais"] = rows.Count == 500,
                });
            case "sync_enviar":
                var n = 0;
                foreach (var x in j["linhas"]?.AsArray() ?? [])
                {
                    var (col, id, em) = (x!["colecao"]!.GetValue<string>(), x["id"]!.GetValue<string>(), x["em"]!.GetValue<long>());
                    var old = _db.Linhas.FirstOrDefault(l => l.Conta == who.Id && l.Colecao == col && l.Id == id);
                    // The newer change wins, as in the local store.
                    if (old is not null && old.Em >= em) continue;
                    var json = x["json"]?.GetValue<string>();
                    // A deleted session takes its files with it.
                    if (json is null && col == "sessoes" && old?.Json is { } was) DropFiles(who.Id, was);
                    _db.Linhas.Remove(old!);
                    _db.Linhas.Add(new Linha(who.Id, col, id, json, x["ordem"]?.GetValue<double>(), em, ++_db.Seq));
                    n++;
                }
                who.UltimoSync = Stamp;
                return Ok(new JsonObject { ["aceitas"] = n });
        }
        return AdminRpc(name, j, who, tok);
    }

    static JsonNode RowJson(Linha x) => new JsonObject
        { ["colecao"] = x.Colecao, ["id"] = x.Id, ["json"] = x.Json, ["ordem"] = x.Ordem, ["em"] = x.Em };

    void DropFiles(string account, string sessionJson)
    {
        var s = JsonNode.Parse(sessionJson);
        foreach (var k in new[] { "xrz", "xrk" })
            if (s?[k]?.GetValue<string>() is { } rel) RemoveFile(account, rel.Replace('\\', '/'));
    }

    Reply Function(string name, JsonObject j, Conta who, Token tok)
    {
        if (name == "excluir-conta")
        {
            if (!string.Equals(j["email"]?.GetValue<string>()?.Trim(), who.Email, StringComparison.OrdinalIgnoreCase))
                return RestError(400, "P0001", "O e-mail não confere com o da conta.");
            _db.Contas.Remove(who);
            _db.Tokens.RemoveAll(t => t.Conta == who.Id);
            _db.Linhas.RemoveAll(l => l.Conta == who.Id);
            _db.Arquivos.RemoveAll(a => a.Conta == who.Id);
            var dir = Path.Combine(_folder, "arquivos", who.Id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return Ok(new JsonObject());
        }
        return AdminFunction(name, j, who, tok);
    }

    // ------------------------------------------------------------------ storage (bucket "sessoes")

    /// <summary>A path inside the bucket: no empty, dot or dot-dot parts.</summary>
    static bool Safe(string rel) => rel.Length > 0 && rel.Split('/').All(s => s.Length > 0 && s != "." && s != ".." && !s.Contains('\\') && !s.Contains(':'));

    string FilePath(string account, string rel) => Path.Combine([_folder, "arquivos", account, .. rel.Split('/')]);

    void RemoveFile(string account, string rel)
    {
        if (!Safe(rel)) return;
        _db.Arquivos.RemoveAll(a => a.Conta == account && a.Nome == rel);
        File.Delete(FilePath(account, rel));
    }

    Reply Storage(string method, string[] p, byte[] raw, JsonObject j, Conta who)
    {
        if (method == "POST" && p is ["list", "sessoes"])
        {
            var prefix = j["prefix"]?.GetValue<string>() ?? "";
            if (!prefix.StartsWith(who.Id + "/")) return RestError(403, "42501", "Pasta de outra conta.");
            // Lists every file of the account, whatever follows the account folder in the prefix,
            // each named by its whole path under that folder; Supabase lists only what is directly
            // in the folder the prefix names.
            return Ok(new JsonArray(_db.Arquivos.Where(a => a.Conta == who.Id).Select(a => (JsonNode)new JsonObject
                { ["name"] = a.Nome, ["metadata"] = new JsonObject { ["size"] = a.Tamanho, ["sha256"] = a.Sha } }).ToArray()));
        }
        var at = p[0] == "sessoes" ? 1 : p.Length > 1 && p[1] == "sessoes" ? 2 : -1;
        var rel = at < 0 || p.Length < at + 2 ? "" : string.Join('/', p[(at + 1)..].Select(Uri.UnescapeDataString));
        var account = at < 0 || p.Length < at + 2 ? "" : p[at];
        if (!Safe(rel)) return RestError(400, "InvalidKey", "Nome de arquivo inválido.");
        if (account != who.Id) return RestError(403, "42501", "Arquivo de outra conta.");
        var file = FilePath(account, rel);
        if (method is "POST" or "PUT" && p[0] == "sessoes")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, raw);
            _db.Arquivos.RemoveAll(a => a.Conta == account && a.Nome == rel);
            _db.Arquivos.Add(new Arquivo(account, rel, raw.Length, Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant()));
            return Ok(new JsonObject { ["Key"] = "sessoes/" + account + "/" + rel });
        }
        if (method == "GET" && p[0] == "authenticated")
            return File.Exists(file) ? new(200, null, File.ReadAllBytes(file)) : RestError(404, "not_found", "Arquivo não existe.");
        if (method == "DELETE" && p[0] == "sessoes") { RemoveFile(account, rel); return Ok(new JsonObject()); }
        return RestError(404, "not_found", "Não existe.");
    }

    /// <summary>A link to one file that works without a session for ten minutes.</summary>
    string SignedLink(string account, string rel)
    {
        var until = Now + 600_000;
        var link = $"{Url}/storage/v1/object/sign/sessoes/{account}/{string.Join('/', rel.Split('/').Select(Uri.EscapeDataString))}";
        // The token is an HMAC of the path and expiry, followed by that expiry in milliseconds
        // after a dot, not the JWT Supabase puts in signed URLs, so only Signed here can check it.
        return $"{link}?token={Sign(account + "/" + rel, until)}.{until}";
    }

    string Sign(string what, long until) =>
        Convert.ToHexString(HMACSHA256.HashData(_signKey, Encoding.UTF8.GetBytes(what + "|" + until))).ToLowerInvariant();

    Reply Signed(string path, string token)
    {
        var parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        var what = string.Join('/', parts);
        var rel = string.Join('/', parts.Skip(1));
        if (token.Split('.') is not [var mac, var u] || !long.TryParse(u, out var until) || until < Now
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mac), Encoding.ASCII.GetBytes(Sign(what, until)))
            || !Safe(rel) || !File.Exists(FilePath(parts[0], rel)))
            return RestError(400, "InvalidSignature", "Link inválido ou vencido.");
        return new(200, null, File.ReadAllBytes(FilePath(parts[0], rel)));
    }
}
