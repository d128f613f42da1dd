//! O ciclo de sincronia (ops 143–145): uma máquina de passos; cada passo é um pedido HTTP que o C#
//! executa e devolve em `CicloResponder`.
//!
//! 1. Baixa: `rpc/sync_baixar {desde}` traz as linhas da conta mudadas depois do cursor (guardado no
//!    metadado `nuvem_cursor` do banco); entram no banco local pelo mais novo (`banco::apply`). Uma
//!    sessão apagada lá apaga aqui os seus arquivos.
//! 2. Envia: as mudanças locais ainda não enviadas (lápides incluídas) vão em lotes por
//!    `rpc/sync_enviar {linhas}` e são confirmadas no banco (`banco::confirm`).
//! 3. Arquivos: os `.xrz`/`.xrk` que as sessões vivas citam (caminhos relativos à raiz) — a lista da
//!    conta vem de `storage/v1/object/list/sessoes`; o que falta lá sobe, o que falta aqui desce.
//!
//! Um 401 renova a sessão uma vez (`auth/v1/token?grant_type=refresh_token`) e repete o pedido; a
//! renovação recusada termina com estado 2 e `signOut`. Fim: 0 ok, 1 sem rede, 2 login, 3 falha.

use super::json::{obj, parse, s, J};
use super::{http_error, Req, Sess};
use crate::banco::{self, Rec};
use crate::wire::{Reader, Res, Writer};
use std::collections::{BTreeMap, BTreeSet, HashMap};
use std::path::{Path, PathBuf};
use std::sync::atomic::{AtomicI64, Ordering};
use std::sync::Mutex;

const CURSOR: &str = "nuvem_cursor";
const BATCH: usize = 200;

#[derive(Clone, Debug)]
enum Stage {
    Pull,
    Push,
    List,
    Upload(usize),
    Download(usize),
    Renew(Box<Stage>),
}

struct Cycle {
    bank: String,
    root: PathBuf,
    base: String,
    key: String,
    sess: Sess,
    only: Option<String>,
    all: bool,
    stage: Stage,
    renewed: bool,
    batch: Vec<(String, String, i64)>,
    pushed: BTreeSet<(String, String, i64)>,
    uploads: Vec<String>,
    downloads: Vec<String>,
    lost: u32,
    sent: u32,
    received: u32,
    downloaded: u32,
    reload: bool,
}

/// O fim de um ciclo: estado e mensagem, e se a sessão acabou.
struct End(u8, String, bool);

static CYCLES: Mutex<BTreeMap<i64, Cycle>> = Mutex::new(BTreeMap::new());
static NEXT: AtomicI64 = AtomicI64::new(1);

fn io(rel: &str, e: std::io::Error) -> crate::wire::Fault {
    super::fail(super::BAD_RESPONSE, format!("{}: {}", rel, e))
}

/// Um caminho relativo à raiz, sem subir dela: `a/b/c.xrk` (aceita `\`).
pub fn inside(root: &Path, rel: &str) -> Option<PathBuf> {
    let parts: Vec<&str> = rel.split(['/', '\\']).collect();
    let ok = parts.iter().all(|p| !p.is_empty() && *p != "." && *p != ".." && !p.contains(':'));
    ok.then(|| parts.iter().fold(root.to_path_buf(), |a, p| a.join(p)))
}

/// Os arquivos que uma linha de sessão cita, com `/`.
fn files_of(json: &str) -> Vec<String> {
    let Some(j) = parse(json) else { return vec![] };
    ["xrz", "xrk"].iter().filter_map(|k| j.str(k)).map(|p| p.replace('\\', "/")).collect()
}

fn row_json(c: &str, r: &Rec) -> J {
    obj(&[
        ("colecao", s(c)),
        ("id", s(&r.id)),
        ("json", r.json.as_deref().map_or(J::Null, s)),
        ("ordem", r.order.map_or(J::Null, J::Num)),
        ("em", J::Num(r.time as f64)),
    ])
}

impl Cycle {
    fn req(&self, method: &'static str, path: &str, body: Option<J>) -> Req {
        Req::new(method, &self.base, &self.key, Some(&self.sess.access), path, body)
    }

    fn object(&self, rel: &str) -> String {
        let parts: Vec<String> = rel.split('/').map(super::enc).collect();
        format!("{}/{}", super::enc(&self.sess.user), parts.join("/"))
    }

    /// As mudanças locais a enviar, por coleção; no máximo um lote, nada já enviado neste ciclo.
    fn pending(&self) -> Res<Vec<(String, Rec)>> {
        let mut out = Vec::new();
        for c in banco::collections(&self.bank)? {
            for r in banco::records(&self.bank, &c)? {
                if r.pending && !self.pushed.contains(&(c.clone(), r.id.clone(), r.time)) && out.len() < BATCH {
                    out.push((c.clone(), r));
                }
            }
        }
        Ok(out)
    }

    fn pending_count(&self) -> Res<usize> {
        let mut n = 0;
        for c in banco::collections(&self.bank)? {
            n += banco::records(&self.bank, &c)?.iter().filter(|r| r.pending).count();
        }
        Ok(n)
    }

    /// Os arquivos que as sessões vivas citam.
    fn referenced(&self) -> Res<BTreeSet<String>> {
        let recs = banco::records(&self.bank, "sessoes")?;
        Ok(recs.iter().filter_map(|r| r.json.as_deref()).flat_map(files_of).collect())
    }

    /// O pedido do estágio atual; `None` quando o estágio não tem mais o que pedir.
    fn request(&mut self) -> Res<Option<Req>> {
        Ok(Some(match self.stage.clone() {
            Stage::Pull => {
                let since: f64 = banco::meta(&self.bank, CURSOR)?.and_then(|c| c.parse().ok()).unwrap_or(0.0);
                self.req("POST", "rest/v1/rpc/sync_baixar", Some(obj(&[("desde", J::Num(since))])))
            }
            Stage::Push => {
                let rows = self.pending()?;
                if rows.is_empty() {
                    return Ok(None);
                }
                self.batch = rows.iter().map(|(c, r)| (c.clone(), r.id.clone(), r.time)).collect();
                let list = J::Arr(rows.iter().map(|(c, r)| row_json(c, r)).collect());
                self.req("POST", "rest/v1/rpc/sync_enviar", Some(obj(&[("linhas", list)])))
            }
            Stage::List => {
                let prefix = format!("{}/", self.sess.user);
                self.req("POST", "storage/v1/object/list/sessoes", Some(obj(&[("prefix", s(&prefix))])))
            }
            Stage::Upload(i) => {
                let Some(rel) = self.uploads.get(i) else { return Ok(None) };
                let path = inside(&self.root, rel).unwrap_or_default();
                let mut q = self.req("POST", &format!("storage/v1/object/sessoes/{}", self.object(rel)), None);
                q.body = std::fs::read(path).map_err(|e| io(rel, e))?;
                q.headers.push(("Content-Type".into(), "application/octet-stream".into()));
                q.headers.push(("x-upsert".into(), "true".into()));
                q.timeout = 600;
                q
            }
            Stage::Download(i) => {
                let Some(rel) = self.downloads.get(i) else { return Ok(None) };
                let mut q = self.req("GET", &format!("storage/v1/object/authenticated/sessoes/{}", self.object(rel)), None);
                q.timeout = 600;
                q
            }
            Stage::Renew(_) => Req::new(
                "POST",
                &self.base,
                &self.key,
                None,
                "auth/v1/token?grant_type=refresh_token",
                Some(obj(&[("refresh_token", s(&self.sess.refresh))])),
            ),
        }))
    }

    /// O estágio que vem depois deste, quando ele acabou.
    fn after(&self, st: &Stage) -> Option<Stage> {
        match st {
            Stage::Pull => Some(Stage::Push),
            Stage::Push => Some(Stage::List),
            Stage::List => Some(Stage::Upload(0)),
            Stage::Upload(_) => Some(Stage::Download(0)),
            _ => None,
        }
    }

    /// Avança até um estágio com pedido; `None` é o fim.
    fn next(&mut self) -> Res<Option<Req>> {
        loop {
            if let Some(q) = self.request()? {
                return Ok(Some(q));
            }
            match self.after(&self.stage) {
                Some(st) => self.stage = st,
                None => return Ok(None),
            }
        }
    }

    /// Lê a resposta do estágio atual. `Err` de `End` termina o ciclo.
    fn answer(&mut self, status: u32, body: &[u8], net: &str, now: i64, fresh: &mut Option<String>) -> Result<(), End> {
        if status == 0 {
            return Err(End(1, if net.is_empty() { "sem conexão".into() } else { net.to_string() }, false));
        }
        if let Stage::Renew(back) = self.stage.clone() {
            let sess = (200..300).contains(&status).then(|| parse(&String::from_utf8_lossy(body))).flatten();
            let Some(x) = sess.and_then(|j| Sess::from_reply(&j, now)).filter(|x| x.user == self.sess.user) else {
                let f = http_error("renovar", status, body);
                let gone = f.code == super::EXPIRED;
                return Err(End(if gone { 2 } else { 3 }, f.message, gone));
            };
            *fresh = Some(x.text());
            self.sess = x;
            self.stage = *back;
            return Ok(());
        }
        if status == 401 && !self.renewed {
            self.renewed = true;
            self.stage = Stage::Renew(Box::new(self.stage.clone()));
            return Ok(());
        }
        if !(200..300).contains(&status) {
            let f = http_error("ciclo", status, body);
            return Err(End(if f.code == super::EXPIRED { 2 } else { 3 }, f.message, false));
        }
        self.take(body).map_err(|f| End(3, f.message, false))
    }

    fn take(&mut self, body: &[u8]) -> Res<()> {
        let bad = || super::fail(super::BAD_RESPONSE, "resposta da nuvem ilegível");
        let j = || parse(std::str::from_utf8(body).map_err(|_| bad())?).ok_or_else(bad);
        match self.stage.clone() {
            Stage::Pull => {
                let j = j()?;
                self.apply(j.arr("linhas"))?;
                let cursor = j.num("cursor").ok_or_else(bad)?;
                banco::set_meta(&self.bank, CURSOR, Some((cursor as i64).to_string()))?;
                if j.get("mais") != Some(&J::Bool(true)) {
                    self.stage = Stage::Push;
                }
            }
            Stage::Push => {
                let mut by: BTreeMap<String, Vec<(String, i64)>> = BTreeMap::new();
                for (c, id, t) in std::mem::take(&mut self.batch) {
                    by.entry(c.clone()).or_default().push((id.clone(), t));
                    self.pushed.insert((c, id, t));
                    self.sent += 1;
                }
                for (c, sent) in by {
                    banco::confirm(&self.bank, &c, &sent)?;
                }
            }
            Stage::List => {
                let remote: HashMap<String, (f64, String)> = match j()? {
                    J::Arr(a) => a
                        .iter()
                        .filter_map(|f| {
                            let m = f.get("metadata")?;
                            Some((f.str("name")?.to_string(), (m.num("size")?, m.str("sha256").unwrap_or("").to_string())))
                        })
                        .collect(),
                    _ => return Err(bad()),
                };
                let size = |rel: &str| inside(&self.root, rel).and_then(|p| std::fs::metadata(p).ok()).map(|m| m.len() as f64);
                if let Some(sha) = &self.only {
                    self.downloads = remote.iter().filter(|(n, (_, h))| h == sha && size(n).is_none()).map(|(n, _)| n.clone()).collect();
                    self.lost = (!remote.iter().any(|(n, (_, h))| h == sha && (size(n).is_some() || self.downloads.contains(n)))) as u32;
                } else {
                    for rel in self.referenced()? {
                        match (size(&rel), remote.get(&rel)) {
                            (Some(here), there) if there.map(|t| t.0) != Some(here) => self.uploads.push(rel),
                            (None, Some(_)) if self.all => self.downloads.push(rel),
                            _ => {}
                        }
                    }
                }
                self.stage = Stage::Upload(0);
            }
            Stage::Upload(i) => {
                self.sent += 1;
                self.stage = Stage::Upload(i + 1);
            }
            Stage::Download(i) => {
                let rel = &self.downloads[i];
                let path = inside(&self.root, rel).ok_or_else(bad)?;
                write_file(&path, body).map_err(|e| io(rel, e))?;
                self.downloaded += 1;
                self.reload = true;
                self.stage = Stage::Download(i + 1);
            }
            Stage::Renew(_) => {}
        }
        Ok(())
    }

    /// As linhas de fora no banco; sessões apagadas lá levam os seus arquivos daqui.
    fn apply(&mut self, rows: &[J]) -> Res<()> {
        let mut by: BTreeMap<String, Vec<Rec>> = BTreeMap::new();
        for x in rows {
            let (Some(c), Some(id), Some(t)) = (x.str("colecao"), x.str("id"), x.num("em")) else { continue };
            let rec = Rec { id: id.into(), json: x.str("json").map(str::to_string), order: x.num("ordem"), time: t as i64, pending: false };
            by.entry(c.to_string()).or_default().push(rec);
        }
        for (c, recs) in by {
            let here: HashMap<String, Rec> = banco::records(&self.bank, &c)?.into_iter().map(|r| (r.id.clone(), r)).collect();
            for r in recs.iter().filter(|r| c == "sessoes" && r.json.is_none()) {
                if let Some(old) = here.get(&r.id).filter(|o| o.time < r.time).and_then(|o| o.json.as_deref()) {
                    for p in files_of(old).iter().filter_map(|f| inside(&self.root, f)) {
                        let _ = std::fs::remove_file(p);
                    }
                }
            }
            let n = banco::apply(&self.bank, &c, recs)?;
            self.received += n as u32;
            self.reload |= n > 0;
        }
        Ok(())
    }

    fn end(&self, w: &mut Writer, e: End, fresh: Option<&str>) -> Res<()> {
        let missing = match &self.only {
            Some(_) => self.lost,
            None => self.referenced()?.iter().filter(|r| inside(&self.root, r).map_or(true, |p| !p.exists())).count() as u32,
        };
        let pending = self.pending_count()?;
        w.bool(false);
        w.bool(true);
        w.u8(e.0);
        w.str(&e.1);
        for n in [self.sent, self.received, self.downloaded, missing, pending as u32] {
            w.u32(n);
        }
        w.bool(self.reload);
        w.opt_str(fresh);
        w.bool(e.2);
        Ok(())
    }
}

/// Grava inteiro ou nada: num `.parcial` e depois renomeia.
pub fn write_file(path: &Path, data: &[u8]) -> std::io::Result<()> {
    if let Some(dir) = path.parent() {
        std::fs::create_dir_all(dir)?;
    }
    let tmp = path.with_extension("parcial");
    std::fs::write(&tmp, data)?;
    std::fs::rename(tmp, path)
}

/// Escreve o passo seguinte do ciclo `id` (ou o fim, que o tira da lista).
fn step(id: i64, mut c: Cycle, w: &mut Writer, fresh: Option<String>, done: Option<End>) -> Res<()> {
    let e = match done {
        Some(e) => e,
        None => match c.next() {
            Ok(Some(q)) => {
                w.bool(true);
                q.put(w);
                w.bool(false);
                w.bool(false);
                w.opt_str(fresh.as_deref());
                w.bool(false);
                CYCLES.lock().unwrap_or_else(|e| e.into_inner()).insert(id, c);
                return Ok(());
            }
            Ok(None) => End(0, "em dia".into(), false),
            Err(f) => End(3, f.message, false),
        },
    };
    c.end(w, e, fresh.as_deref())
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        143 => {
            let (bank, root, base, key, text) = (r.str()?, r.str()?, r.str()?, r.str()?, r.str()?);
            let (all, only, now) = (r.bool()?, r.opt_str()?, r.i64()?);
            let sess = Sess::read(&text).filter(|x| !x.expired(now)).ok_or_else(|| super::fail(super::EXPIRED, "Entre na conta."))?;
            let id = NEXT.fetch_add(1, Ordering::Relaxed);
            let stage = if only.is_some() { Stage::List } else { Stage::Pull };
            let c = Cycle {
                bank,
                root: PathBuf::from(root),
                base,
                key,
                sess,
                only,
                all,
                stage,
                renewed: false,
                batch: vec![],
                pushed: BTreeSet::new(),
                uploads: vec![],
                downloads: vec![],
                lost: 0,
                sent: 0,
                received: 0,
                downloaded: 0,
                reload: false,
            };
            w.i64(id);
            step(id, c, w, None, None)
        }
        144 => {
            let (id, status, body, net, now) = (r.i64()?, r.u32()?, r.data()?, r.str()?, r.i64()?);
            let taken = CYCLES.lock().unwrap_or_else(|e| e.into_inner()).remove(&id);
            let mut c = taken.ok_or_else(|| super::fail(super::BAD_RESPONSE, "ciclo desconhecido"))?;
            let mut fresh = None;
            let done = c.answer(status, body, &net, now, &mut fresh).err();
            step(id, c, w, fresh, done)
        }
        145 => {
            let id = r.i64()?;
            CYCLES.lock().unwrap_or_else(|e| e.into_inner()).remove(&id);
            Ok(())
        }
        _ => Err(crate::wire::Fault::unknown(op)),
    }
}
