//! A conta na nuvem (ops 136–151): o núcleo monta cada pedido HTTP e lê cada resposta; o C# só
//! os executa (`CloudCore.Perform`).
//!
//! O serviço tem a forma do Supabase: `auth/v1/...` (entrar, criar, códigos, fatores),
//! `rest/v1/rpc/<nome>` (perfil, nome, sincronia, admin), `functions/v1/<nome>` (excluir a conta,
//! admin-conta) e `storage/v1/...` (os arquivos das sessões), sempre com `apikey: <chave pública>` e
//! `Authorization: Bearer <token da sessão ou a chave>`.
//!
//! `CloudSession.Text` é um texto nosso: o JSON `{access_token, refresh_token, expires_at (ms),
//! expires_in (s), user_id, email}`. Expirada (inválida) só quando não há como renovar; com o token
//! vencendo, `expiring` pede a renovação antes da chamada.
//!
//! Falhas: domínio 7, código = `CloudError` (1 Offline, 2 Expired, 3 BadLogin, 4 BadCode,
//! 5 NotConfirmed, 6 Exists, 7 Wait, 8 Refused, 9 Server, 10 BadResponse); a mensagem vai à tela.

mod ciclo;
mod espelho;
mod json;

use crate::wire::{Fault, Reader, Res, Writer, CONTA};
use json::{obj, parse, s, J};
use std::path::Path;

pub const OFFLINE: u32 = 1;
pub const EXPIRED: u32 = 2;
const BAD_LOGIN: u32 = 3;
const BAD_CODE: u32 = 4;
const NOT_CONFIRMED: u32 = 5;
const EXISTS: u32 = 6;
const WAIT: u32 = 7;
const REFUSED: u32 = 8;
const SERVER: u32 = 9;
pub const BAD_RESPONSE: u32 = 10;

pub fn fail(code: u32, msg: impl Into<String>) -> Fault {
    Fault::new(CONTA, code, msg)
}

/// A sessão guardada no texto opaco.
#[derive(Clone, Debug, PartialEq)]
pub struct Sess {
    pub access: String,
    pub refresh: String,
    pub expires_at: i64,
    pub life: i64,
    pub user: String,
    pub email: Option<String>,
}

/// Id de conta: só letras ASCII, dígitos e hífen (vira nome de pasta).
fn id_ok(id: &str) -> bool {
    !id.is_empty() && id.bytes().all(|c| c.is_ascii_alphanumeric() || c == b'-')
}

impl Sess {
    /// Da resposta de token do servidor (`access_token`, `expires_in`, `refresh_token`, `user`).
    pub fn from_reply(j: &J, now: i64) -> Option<Sess> {
        let user = j.get("user")?;
        let life = (j.num("expires_in")? * 1000.0) as i64;
        let s = Sess {
            access: j.str("access_token")?.to_string(),
            refresh: j.str("refresh_token").unwrap_or("").to_string(),
            expires_at: now + life,
            life,
            user: user.str("id")?.to_string(),
            email: user.str("email").map(str::to_string),
        };
        (id_ok(&s.user) && !s.access.is_empty()).then_some(s)
    }
    pub fn read(text: &str) -> Option<Sess> {
        let j = parse(text)?;
        let s = Sess {
            access: j.str("access_token")?.to_string(),
            refresh: j.str("refresh_token")?.to_string(),
            expires_at: j.num("expires_at")? as i64,
            life: j.num("expires_in")? as i64 * 1000,
            user: j.str("user_id")?.to_string(),
            email: j.str("email").map(str::to_string),
        };
        id_ok(&s.user).then_some(s)
    }
    pub fn text(&self) -> String {
        obj(&[
            ("access_token", s(&self.access)),
            ("refresh_token", s(&self.refresh)),
            ("expires_at", J::Num(self.expires_at as f64)),
            ("expires_in", J::Num((self.life / 1000) as f64)),
            ("user_id", s(&self.user)),
            ("email", self.email.as_deref().map_or(J::Null, s)),
        ])
        .text()
    }
    /// Sem token de renovação, o token vencido é o fim da sessão.
    pub fn expired(&self, now: i64) -> bool {
        self.refresh.is_empty() && now >= self.expires_at
    }
    /// Vencendo: falta menos de um minuto (ou de um quarto da vida do token, se for curta).
    pub fn expiring(&self, now: i64) -> bool {
        now >= self.expires_at - (self.life / 4).min(60_000)
    }
    /// `CloudSession` no fio.
    fn put(&self, w: &mut Writer, now: i64) {
        w.str(&self.text());
        w.str(&self.user);
        w.opt_str(self.email.as_deref());
        w.i64(self.expires_at);
        w.bool(self.expiring(now));
    }
}

/// Um pedido HTTP para o C# executar (`CloudRequest`).
#[derive(Debug, Clone)]
pub struct Req {
    pub method: &'static str,
    pub url: String,
    pub headers: Vec<(String, String)>,
    pub body: Vec<u8>,
    pub timeout: u32,
}

impl Req {
    /// Pedido ao serviço: `apikey` e o portador (o token da sessão, ou a própria chave).
    pub fn new(method: &'static str, base: &str, key: &str, token: Option<&str>, path: &str, body: Option<J>) -> Req {
        let mut headers = vec![
            ("apikey".to_string(), key.to_string()),
            ("Authorization".to_string(), format!("Bearer {}", token.unwrap_or(key))),
        ];
        if body.is_some() {
            headers.push(("Content-Type".to_string(), "application/json".to_string()));
        }
        Req {
            method,
            url: format!("{}/{}", base.trim_end_matches('/'), path),
            headers,
            body: body.map(|b| b.text().into_bytes()).unwrap_or_default(),
            timeout: 30,
        }
    }
    pub fn put(&self, w: &mut Writer) {
        w.str(self.method);
        w.str(&self.url);
        w.count(self.headers.len());
        for (k, v) in &self.headers {
            w.str(k);
            w.str(v);
        }
        w.data(&self.body);
        w.u32(self.timeout);
    }
}

/// Um pedaço de caminho de URL, com tudo o que não é seguro em `%XX`.
pub fn enc(t: &str) -> String {
    let mut o = String::new();
    for b in t.bytes() {
        if b.is_ascii_alphanumeric() || b"-._~".contains(&b) {
            o.push(b as char);
        } else {
            o.push_str(&format!("%{:02X}", b));
        }
    }
    o
}

fn arg(a: &[String], i: usize) -> Res<&str> {
    a.get(i).map(String::as_str).ok_or_else(Fault::malformed)
}

/// ContaPedido: o pedido de cada ação.
fn request(action: &str, base: &str, key: &str, session: Option<&str>, a: &[String]) -> Res<Req> {
    let sess = session.and_then(Sess::read);
    let authed = |m, path: &str, body| match &sess {
        Some(x) => Ok(Req::new(m, base, key, Some(&x.access), path, body)),
        None => Err(fail(EXPIRED, "Entre na conta.")),
    };
    let open = |path: &str, body| Ok(Req::new("POST", base, key, None, path, Some(body)));
    let email = || arg(a, 0).map(|e| s(e.trim()));
    match action {
        "entrar" => open("auth/v1/token?grant_type=password", obj(&[("email", email()?), ("password", s(arg(a, 1)?))])),
        "criar_conta" => open("auth/v1/signup", obj(&[("email", email()?), ("password", s(arg(a, 1)?))])),
        "pedir_codigo" => open("auth/v1/otp", obj(&[("email", email()?), ("create_user", J::Bool(arg(a, 1)? == "1"))])),
        "recuperar_senha" => open("auth/v1/recover", obj(&[("email", email()?)])),
        "confirmar_codigo" => {
            let code: String = arg(a, 1)?.chars().filter(char::is_ascii_digit).collect();
            open("auth/v1/verify", obj(&[("type", s(arg(a, 2)?)), ("email", email()?), ("token", s(&code))]))
        }
        "renovar" => match &sess {
            Some(x) => open("auth/v1/token?grant_type=refresh_token", obj(&[("refresh_token", s(&x.refresh))])),
            None => Err(fail(EXPIRED, "Entre na conta.")),
        },
        "nova_senha" => authed("PUT", "auth/v1/user", Some(obj(&[("password", s(arg(a, 0)?))]))),
        "sair" => authed("POST", "auth/v1/logout", None),
        "perfil" => authed("POST", "rest/v1/rpc/perfil", Some(obj(&[]))),
        "salvar_nome" => authed("POST", "rest/v1/rpc/salvar_nome", Some(obj(&[("nome", s(arg(a, 0)?.trim()))]))),
        "excluir_conta" => authed("POST", "functions/v1/excluir-conta", Some(obj(&[("email", s(arg(a, 0)?))]))),
        "rpc" | "funcao" => {
            let body = parse(arg(a, 1)?).ok_or_else(|| fail(BAD_RESPONSE, "corpo JSON inválido"))?;
            let root = if action == "rpc" { "rest/v1/rpc" } else { "functions/v1" };
            authed("POST", &format!("{}/{}", root, enc(arg(a, 0)?)), Some(body))
        }
        "fatores" => authed("GET", "auth/v1/user", None),
        "fator_remover" => authed("DELETE", &format!("auth/v1/factors/{}", enc(arg(a, 0)?)), None),
        "fator_criar" => authed(
            "POST",
            "auth/v1/factors",
            Some(obj(&[("factor_type", s("totp")), ("friendly_name", s(arg(a, 0)?))])),
        ),
        "fator_desafio" => authed("POST", &format!("auth/v1/factors/{}/challenge", enc(arg(a, 0)?)), Some(obj(&[]))),
        "fator_verificar" => {
            let code: String = arg(a, 2)?.chars().filter(char::is_ascii_digit).collect();
            let body = obj(&[("challenge_id", s(arg(a, 1)?)), ("code", s(&code))]);
            authed("POST", &format!("auth/v1/factors/{}/verify", enc(arg(a, 0)?)), Some(body))
        }
        _ => Err(fail(BAD_RESPONSE, format!("ação desconhecida: {}", action))),
    }
}

/// Uma resposta de erro do serviço em `CloudError`, com a mensagem dele quando houver.
pub fn http_error(action: &str, status: u32, body: &[u8]) -> Fault {
    let j = parse(&String::from_utf8_lossy(body)).unwrap_or(J::Null);
    let code = j.str("error_code").or(j.str("code")).unwrap_or("");
    let kind = match (status, code) {
        (401, _) => EXPIRED,
        (400 | 403, _) if action == "renovar" => EXPIRED,
        (_, "invalid_credentials" | "user_not_found") => BAD_LOGIN,
        (_, "email_not_confirmed") => NOT_CONFIRMED,
        (_, "user_already_exists" | "email_exists") => EXISTS,
        (_, "otp_expired" | "mfa_verification_failed" | "mfa_challenge_expired") => BAD_CODE,
        (429, _) | (_, "over_email_send_rate_limit" | "over_request_rate_limit") => WAIT,
        (500.., _) => SERVER,
        _ => REFUSED,
    };
    let own = j.str("msg").or(j.str("message")).or(j.str("error_description"));
    let msg = own.unwrap_or(match kind {
        EXPIRED => "Sua sessão terminou. Entre de novo.",
        BAD_LOGIN => "E-mail ou senha incorretos.",
        NOT_CONFIRMED => "Confirme o e-mail antes de entrar.",
        EXISTS => "Já existe uma conta com este e-mail.",
        BAD_CODE => "Código incorreto ou vencido.",
        WAIT => "Muitas tentativas. Espere um pouco e tente de novo.",
        SERVER => "A nuvem está com problemas. Tente mais tarde.",
        _ => "A nuvem recusou o pedido.",
    });
    fail(kind, msg)
}

/// ContaResposta: o que a resposta quer dizer para a ação.
fn reply(action: &str, status: u32, body: &[u8], net: &str, now: i64, w: &mut Writer) -> Res<()> {
    if status == 0 {
        return Err(fail(OFFLINE, if net.is_empty() { "sem conexão" } else { net }));
    }
    if !(200..300).contains(&status) {
        return Err(http_error(action, status, body));
    }
    let text = std::str::from_utf8(body).map_err(|_| fail(BAD_RESPONSE, "resposta da nuvem ilegível"))?;
    let j = || parse(text).ok_or_else(|| fail(BAD_RESPONSE, "resposta da nuvem ilegível"));
    match action {
        "entrar" | "confirmar_codigo" | "renovar" | "fator_verificar" | "criar_conta" => {
            let j = j()?;
            match Sess::from_reply(&j, now) {
                Some(x) => {
                    w.u8(1);
                    x.put(w, now);
                }
                // Criar a conta sem sessão de volta: o código de confirmação foi enviado.
                None if action == "criar_conta" => w.u8(0),
                None => return Err(fail(BAD_RESPONSE, "a nuvem não devolveu o login")),
            }
        }
        // Os fatores vêm no usuário, com os nomes do serviço; o C# lê id, nome, status, tipo.
        "fatores" => {
            let list: Vec<J> = j()?
                .arr("factors")
                .iter()
                .map(|f| {
                    let g = |k| f.str(k).map_or(J::Null, s);
                    obj(&[("id", g("id")), ("nome", g("friendly_name")), ("status", g("status")), ("tipo", g("factor_type"))])
                })
                .collect();
            w.u8(3);
            w.str(&J::Arr(list).text());
        }
        "perfil" | "salvar_nome" | "rpc" | "funcao" | "fator_criar" | "fator_desafio" => {
            w.u8(3);
            w.str(if text.trim().is_empty() { "null" } else { text });
        }
        _ => w.u8(0),
    }
    Ok(())
}

fn now_ms() -> i64 {
    std::time::SystemTime::now()
        .duration_since(std::time::UNIX_EPOCH)
        .map_or(0, |d| d.as_millis() as i64)
}

/// ContaEntrada: com uma sessão válida, a pasta da conta (`<base>/<id da conta>`), criada aqui.
fn entry(base: &str, stored: Option<&str>, w: &mut Writer) -> Res<()> {
    let Some(x) = stored.and_then(Sess::read).filter(|x| !x.expired(now_ms())) else {
        w.u8(0);
        return Ok(());
    };
    let root = Path::new(base).join(&x.user);
    let fresh = !root.exists();
    std::fs::create_dir_all(&root).map_err(|e| fail(REFUSED, format!("pasta da conta: {}", e)))?;
    w.u8(1);
    w.str(&root.to_string_lossy());
    w.bool(fresh);
    w.str(&x.user);
    w.opt_str(x.email.as_deref());
    Ok(())
}

/// CicloAgenda: depois de uma falha a espera dobra a cada falha seguida, até 15 min (ou o
/// intervalo, se for maior); um ciclo bom zera as falhas e volta ao intervalo.
fn schedule(last: u8, failures: u32, interval: u32) -> (u32, u32) {
    match last {
        255 => (failures, 0),
        0 => (0, 0),
        _ => {
            let f = failures.saturating_add(1);
            let wait = (interval as u64) << (f - 1).min(10);
            (f, wait.min(900.max(interval as u64)) as u32)
        }
    }
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        140 => {
            let (action, base, key, session, args) = (r.str()?, r.str()?, r.str()?, r.opt_str()?, r.strs()?);
            request(&action, &base, &key, session.as_deref(), &args)?.put(w);
            Ok(())
        }
        141 => {
            let (action, status, body, net, now) = (r.str()?, r.u32()?, r.data()?, r.str()?, r.i64()?);
            reply(&action, status, body, &net, now, w)
        }
        142 => {
            let (text, now) = (r.str()?, r.i64()?);
            match Sess::read(&text) {
                Some(x) if !x.expired(now) => {
                    x.put(w, now);
                    Ok(())
                }
                Some(_) => Err(fail(EXPIRED, "sessão expirada")),
                None => Err(fail(BAD_RESPONSE, "sessão ilegível")),
            }
        }
        143..=145 => ciclo::call(op, r, w),
        148..=151 => espelho::call(op, r, w),
        146 => {
            let (base, stored) = (r.str()?, r.opt_str()?);
            entry(&base, stored.as_deref(), w)
        }
        147 => {
            let (last, failures, interval) = (r.u8()?, r.u32()?, r.u32()?);
            let (f, wait) = schedule(last, failures, interval.max(1));
            w.u32(f);
            w.u32(wait);
            Ok(())
        }
        _ => Err(Fault::unknown(op)),
    }
}
