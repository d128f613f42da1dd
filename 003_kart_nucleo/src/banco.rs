//! Banco local (ops 120–134): documentos JSON por coleção e id, com ordem opcional, mais um mapa
//! de metadados; um banco por pasta (`<raiz>/banco`), uma única instância aberta por pasta neste
//! processo; as ops que acham a pasta fechada a abrem.
//!
//! Formato na pasta — texto UTF-8, uma linha por registro, campos separados por TAB; dentro de um
//! campo `\`, TAB, LF e CR são escritos `\\`, `\t`, `\n`, `\r`:
//! * `meta.txt`: `nome TAB valor`, um metadado por linha.
//! * `<coleção>.col` (nome só de letras, dígitos e `_`): `estado TAB tempo TAB ordem TAB id TAB json`,
//!   um registro por id, em ordem de id. `estado` = `+` item vivo ou `-` apagado (lápide, json
//!   vazio), seguido de `!` se a mudança ainda não foi enviada à nuvem ou `.` se já foi (ou veio
//!   dela). `tempo` = o `Now` (ms Unix) da última mudança do item; `ordem` = número ou vazio.
//!
//! Cada gravação escreve o arquivo inteiro num `.tmp` e o renomeia por cima do antigo: o arquivo
//! nunca fica pela metade, e a memória só muda depois de o disco aceitar.
//! Para a nuvem (conta.rs), as funções `pub` tomam a pasta do banco (`<raiz>/banco`): `collections`
//! e `records` dão tudo com tempo e lápides, `apply` aplica registros vindos de fora (o mais novo
//! ganha; `pending` como vier), `confirm` marca o que foi enviado, `meta`/`set_meta`. O segundo
//! número de `BancoSummary` é o de mudanças ainda não enviadas (o `Pending` do `CloudSync`).

use crate::wire::{Fault, Reader, Res, Writer, BANCO};
use std::collections::btree_map::Entry;
use std::collections::{BTreeMap, BTreeSet};
use std::fs;
use std::path::{Path, PathBuf};
use std::sync::Mutex;

/// Um registro de uma coleção; `json` nulo é uma lápide.
#[derive(Clone, Debug, PartialEq)]
pub struct Rec {
    pub id: String,
    pub json: Option<String>,
    pub order: Option<f64>,
    pub time: i64,
    pub pending: bool,
}

type Col = BTreeMap<String, Rec>;

#[derive(Default)]
struct Store {
    cols: BTreeMap<String, Col>,
    meta: BTreeMap<String, String>,
}

static OPEN: Mutex<BTreeMap<String, Store>> = Mutex::new(BTreeMap::new());

fn io(e: std::io::Error) -> Fault {
    Fault::new(BANCO, 1, format!("banco: {}", e))
}

/// A chave de uma pasta: o caminho sem `/` final nem separadores misturados, para a mesma pasta
/// escrita de dois jeitos ser uma só instância.
fn key(folder: &str) -> String {
    Path::new(folder).components().collect::<PathBuf>().to_string_lossy().into_owned()
}

/// Roda `f` sobre o banco da pasta; abre (lê os arquivos) se ainda não estiver aberto.
fn with<T>(folder: &str, f: impl FnOnce(&mut Store) -> Res<T>) -> Res<T> {
    let mut open = OPEN.lock().unwrap_or_else(|e| e.into_inner());
    let s = match open.entry(key(folder)) {
        Entry::Occupied(e) => e.into_mut(),
        Entry::Vacant(e) => e.insert(load(Path::new(folder))?),
    };
    f(s)
}

fn load(dir: &Path) -> Res<Store> {
    let mut s = Store::default();
    let Ok(entries) = fs::read_dir(dir) else { return Ok(s) };
    for e in entries.flatten() {
        let p = e.path();
        let (Some(stem), Some(ext)) = (p.file_stem().and_then(|x| x.to_str()), p.extension()) else { continue };
        if ext == "col" {
            let col = s.cols.entry(stem.to_string()).or_default();
            for f in lines(&fs::read_to_string(&p).map_err(io)?) {
                if let Some(r) = parse(&f) {
                    col.insert(r.id.clone(), r);
                }
            }
        } else if p.file_name().is_some_and(|n| n == "meta.txt") {
            for f in lines(&fs::read_to_string(&p).map_err(io)?) {
                if let [k, v] = &f[..] {
                    s.meta.insert(k.clone(), v.clone());
                }
            }
        }
    }
    Ok(s)
}

fn parse(f: &[String]) -> Option<Rec> {
    let [st, time, order, id, json] = f else { return None };
    Some(Rec {
        id: id.clone(),
        json: st.starts_with('+').then(|| json.clone()),
        order: if order.is_empty() { None } else { Some(order.parse().ok()?) },
        time: time.parse().ok()?,
        pending: st.ends_with('!'),
    })
}

/// As linhas de um arquivo, cada uma já partida nos campos e desfeitos os escapes.
fn lines(text: &str) -> Vec<Vec<String>> {
    let field = |f: &str| {
        let (mut out, mut it) = (String::new(), f.chars());
        while let Some(c) = it.next() {
            out.push(if c != '\\' {
                c
            } else {
                match it.next() {
                    Some('t') => '\t',
                    Some('n') => '\n',
                    Some('r') => '\r',
                    other => other.unwrap_or('\\'),
                }
            });
        }
        out
    };
    text.lines().filter(|l| !l.is_empty()).map(|l| l.split('\t').map(field).collect()).collect()
}

fn line(out: &mut String, fields: &[&str]) {
    for (i, f) in fields.iter().enumerate() {
        if i > 0 {
            out.push('\t');
        }
        for c in f.chars() {
            match c {
                '\\' => out.push_str("\\\\"),
                '\t' => out.push_str("\\t"),
                '\n' => out.push_str("\\n"),
                '\r' => out.push_str("\\r"),
                c => out.push(c),
            }
        }
    }
    out.push('\n');
}

/// Grava num temporário e troca pelo nome certo.
fn write(dir: &Path, name: &str, text: &str) -> Res<()> {
    fs::create_dir_all(dir).map_err(io)?;
    let tmp = dir.join(format!("{}.tmp", name));
    fs::write(&tmp, text).map_err(io)?;
    fs::rename(&tmp, dir.join(name)).map_err(io)
}

/// Muda uma coleção numa cópia com `f` (que devolve quantos registros mudaram); se algo mudou,
/// grava o arquivo e só então põe a cópia no lugar.
fn change(folder: &str, c: &str, f: impl FnOnce(&mut Col) -> usize) -> Res<usize> {
    if c.is_empty() || !c.chars().all(|x| x.is_ascii_alphanumeric() || x == '_') {
        return Err(Fault::new(BANCO, 2, format!("nome de coleção inválido: {}", c)));
    }
    with(folder, |s| {
        let mut col = s.cols.get(c).cloned().unwrap_or_default();
        let n = f(&mut col);
        if n > 0 {
            let mut text = String::new();
            for r in col.values() {
                let st = format!("{}{}", if r.json.is_some() { '+' } else { '-' }, if r.pending { '!' } else { '.' });
                let order = r.order.map(|o| o.to_string()).unwrap_or_default();
                line(&mut text, &[&st, &r.time.to_string(), &order, &r.id, r.json.as_deref().unwrap_or("")]);
            }
            write(Path::new(folder), &format!("{}.col", c), &text)?;
            s.cols.insert(c.to_string(), col);
        }
        Ok(n)
    })
}

/// Mudança local: põe o registro se ele difere do que está (conteúdo, ordem ou vivo/apagado).
fn local(col: &mut Col, id: &str, json: Option<String>, order: Option<f64>, now: i64) -> usize {
    match col.get(id) {
        Some(r) if r.json == json && r.order == order => 0,
        None if json.is_none() => 0,
        _ => {
            col.insert(id.to_string(), Rec { id: id.to_string(), json, order, time: now, pending: true });
            1
        }
    }
}

/// Todos os registros de uma coleção, lápides incluídas, em ordem de id.
pub fn records(folder: &str, c: &str) -> Res<Vec<Rec>> {
    with(folder, |s| Ok(s.cols.get(c).map(|x| x.values().cloned().collect()).unwrap_or_default()))
}

/// Os nomes das coleções que o banco conhece.
pub fn collections(folder: &str) -> Res<Vec<String>> {
    with(folder, |s| Ok(s.cols.keys().cloned().collect()))
}

/// Aplica registros vindos de fora: cada um entra se o id não existe ou se é mais novo que o daqui.
/// Devolve quantos entraram.
#[allow(dead_code)] // para conta.rs (nuvem)
pub fn apply(folder: &str, c: &str, recs: Vec<Rec>) -> Res<usize> {
    change(folder, c, |col| {
        let mut n = 0;
        for r in recs {
            if col.get(&r.id).map_or(true, |o| r.time > o.time) {
                col.insert(r.id.clone(), r);
                n += 1;
            }
        }
        n
    })
}

/// Marca como enviados os registros (id, tempo) que não mudaram desde o envio.
#[allow(dead_code)] // para conta.rs (nuvem)
pub fn confirm(folder: &str, c: &str, sent: &[(String, i64)]) -> Res<usize> {
    change(folder, c, |col| {
        let mut n = 0;
        for (id, time) in sent {
            if let Some(r) = col.get_mut(id).filter(|r| r.pending && r.time == *time) {
                r.pending = false;
                n += 1;
            }
        }
        n
    })
}

pub fn meta(folder: &str, name: &str) -> Res<Option<String>> {
    with(folder, |s| Ok(s.meta.get(name).cloned()))
}

pub fn set_meta(folder: &str, name: &str, value: Option<String>) -> Res<()> {
    with(folder, |s| {
        let mut m = s.meta.clone();
        match value {
            Some(v) => m.insert(name.to_string(), v),
            None => m.remove(name),
        };
        let mut text = String::new();
        for (k, v) in &m {
            line(&mut text, &[k, v]);
        }
        write(Path::new(folder), "meta.txt", &text)?;
        s.meta = m;
        Ok(())
    })
}

type Items = Vec<(String, String, Option<f64>)>;

fn items(r: &mut Reader) -> Res<(String, String, i64, Items)> {
    let (folder, c, now) = (r.str()?, r.str()?, r.i64()?);
    Ok((folder, c, now, r.list(|x| Ok((x.str()?, x.str()?, x.opt_f64()?)))?))
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        // BancoOpen: cria a pasta e lê o banco; diz se ele ainda não estava aberto.
        120 => {
            let folder = r.str()?;
            fs::create_dir_all(&folder).map_err(io)?;
            let fresh = !OPEN.lock().unwrap_or_else(|e| e.into_inner()).contains_key(&key(&folder));
            with(&folder, |_| Ok(()))?;
            w.bool(fresh);
        }
        // BancoClose: tudo já está no disco; só esquece a instância.
        122 => {
            OPEN.lock().unwrap_or_else(|e| e.into_inner()).remove(&key(&r.str()?));
        }
        // BancoList: os itens vivos, os com ordem primeiro (crescente), o resto por id.
        124 => {
            let (folder, c) = (r.str()?, r.str()?);
            let mut live: Vec<Rec> = records(&folder, &c)?.into_iter().filter(|x| x.json.is_some()).collect();
            live.sort_by(|a, b| match (a.order, b.order) {
                (Some(x), Some(y)) => x.total_cmp(&y).then_with(|| a.id.cmp(&b.id)),
                (x, y) => y.is_some().cmp(&x.is_some()).then_with(|| a.id.cmp(&b.id)),
            });
            w.count(live.len());
            for x in &live {
                w.str(&x.id);
                w.str(x.json.as_deref().unwrap_or(""));
            }
        }
        // BancoGet
        125 => {
            let (folder, c, id) = (r.str()?, r.str()?, r.str()?);
            let json = with(&folder, |s| Ok(s.cols.get(&c).and_then(|x| x.get(&id)).and_then(|x| x.json.clone())))?;
            w.opt_str(json.as_deref());
        }
        // BancoReplace: a coleção passa a ser só estes itens; os outros viram lápides.
        126 => {
            let (folder, c, now, list) = items(r)?;
            let n = change(&folder, &c, |col| {
                let keep: BTreeSet<&String> = list.iter().map(|x| &x.0).collect();
                let gone: Vec<String> = col.keys().filter(|id| !keep.contains(id)).cloned().collect();
                let put: usize = list.into_iter().map(|(id, json, order)| local(col, &id, Some(json), order, now)).sum();
                put + gone.iter().map(|id| local(col, id, None, None, now)).sum::<usize>()
            })?;
            w.count(n);
        }
        // BancoPut: põe ou troca os itens; conta só os que mudaram.
        127 => {
            let (folder, c, now, list) = items(r)?;
            let n = change(&folder, &c, |col| {
                list.into_iter().map(|(id, json, order)| local(col, &id, Some(json), order, now)).sum()
            })?;
            w.count(n);
        }
        // BancoDelete: os que existiam viram lápides.
        128 => {
            let (folder, c, now, ids) = (r.str()?, r.str()?, r.i64()?, r.strs()?);
            w.count(change(&folder, &c, |col| ids.iter().map(|id| local(col, id, None, None, now)).sum())?);
        }
        // BancoMeta
        129 => {
            let (folder, name) = (r.str()?, r.str()?);
            w.opt_str(meta(&folder, &name)?.as_deref());
        }
        // BancoSetMeta: valor nulo apaga o metadado.
        130 => {
            let (folder, name, value) = (r.str()?, r.str()?, r.opt_str()?);
            set_meta(&folder, &name, value)?;
        }
        // BancoSummary: itens vivos por coleção, depois as mudanças ainda não enviadas.
        134 => {
            let folder = r.str()?;
            let (mut counts, mut pending) = (Vec::new(), 0);
            for c in collections(&folder)? {
                let recs = records(&folder, &c)?;
                pending += recs.iter().filter(|r| r.pending).count();
                counts.push((c, recs.iter().filter(|r| r.json.is_some()).count()));
            }
            w.count(counts.len());
            for (c, n) in &counts {
                w.str(c);
                w.count(*n);
            }
            w.count(pending);
        }
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

