//! STCP: o protocolo dos painéis AiM (MyChron) pelo Wi-Fi. Quadros, pedidos de comando, a resposta do
//! hello, a listagem de sessões (CSV), a resposta da descoberta UDP e o modelo pelo identificador.
//!
//! Quadro = cabeçalho de 12 bytes `<h` + TAG + u32 N + 0x00 + `>`, N bytes de carga e rodapé de 8
//! bytes `<` + TAG + u16 soma dos bytes da carga + `>`; TAG é `STCP` ou `STNC` (comando novo).

use crate::wire::{Fault, Reader, Res, Writer, DASH};

const HEADER: usize = 12;
const TRAILER: usize = 8;
/// O bloco de comando: u16 comando @8, u16 sub @10, marcador de pedido @24, argumento @32.
const COMMAND_LEN: usize = 64;
const ARG_AT: usize = 32;
const PATH_PREFIX: &str = "1:/mem/";

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        100 => w.u32(checksum(r.data()?) as u32),
        101 => {
            let stnc = r.u8()? == 1;
            w.data(&encode(stnc, r.data()?));
        }
        102 => {
            let buf = r.data()?;
            next(buf, r.i64()?, w);
        }
        103 => w.data(&command(36, 2, "")),
        104 => w.bool(valid_name(&r.str()?)),
        105 => {
            let name = r.str()?;
            let ok = valid_name(&name);
            w.bool(ok);
            if ok {
                w.data(&command(2, 4, &format!("{}{}", PATH_PREFIX, name)));
            }
        }
        106 => decode_command(r.data()?, w),
        107 => {
            let stnc = r.u8()? == 1;
            let p = r.data()?;
            // A resposta do painel é um STCP de 8 bytes com o 6 fixo no byte 4; a versão vem no 5.
            w.opt_i64(if !stnc && p.len() == 8 && p[4] == 6 { Some(p[5] as i64) } else { None });
        }
        108 => session_list(r.data()?, w)?,
        109 => discovery(r.data()?, w),
        110 => w.u8(model(&r.str()?)),
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

/// Soma dos bytes da carga, módulo 2^16.
fn checksum(p: &[u8]) -> u16 {
    p.iter().fold(0u16, |s, b| s.wrapping_add(*b as u16))
}

fn tag(stnc: bool) -> &'static [u8; 4] {
    if stnc {
        b"STNC"
    } else {
        b"STCP"
    }
}

fn encode(stnc: bool, p: &[u8]) -> Vec<u8> {
    let mut f = Vec::with_capacity(HEADER + p.len() + TRAILER);
    f.extend_from_slice(b"<h");
    f.extend_from_slice(tag(stnc));
    f.extend_from_slice(&(p.len() as u32).to_le_bytes());
    f.extend_from_slice(&[0, b'>']);
    f.extend_from_slice(p);
    f.push(b'<');
    f.extend_from_slice(tag(stnc));
    f.extend_from_slice(&checksum(p).to_le_bytes());
    f.push(b'>');
    f
}

/// Um passo do decodificador: 0 = incompleto (+ tamanho a esperar), 1 = quadro, 2 = erro de protocolo,
/// 3 = soma errada. Os bytes antes de um `<h` são lixo e saem junto.
fn next(buf: &[u8], max: i64, w: &mut Writer) {
    let start = match buf.windows(2).position(|x| x == b"<h") {
        Some(s) => s,
        None => {
            // Um '<' no fim pode ser o começo de um cabeçalho: fica.
            let keep = (buf.last() == Some(&b'<')) as usize;
            w.u8(0);
            w.i64((buf.len() - keep) as i64);
            w.i64(HEADER as i64);
            return;
        }
    };
    let f = &buf[start..];
    let fail = |w: &mut Writer, consumed: usize, kind: u8, msg: &str| {
        w.u8(kind);
        w.i64(consumed as i64);
        if kind == 2 {
            w.str(msg);
        }
    };
    if f.len() < HEADER {
        w.u8(0);
        w.i64(start as i64);
        w.i64(HEADER as i64);
        return;
    }
    let t = &f[2..6];
    if t != b"STCP" && t != b"STNC" {
        return fail(w, start + 2, 2, "tag STCP desconhecida");
    }
    if f[11] != b'>' {
        return fail(w, start + 2, 2, "cabeçalho STCP inválido");
    }
    let n = u32::from_le_bytes([f[6], f[7], f[8], f[9]]) as usize;
    if n as i64 > max {
        return fail(w, start + 2, 2, &format!("carga STCP de {} bytes, acima do máximo", n));
    }
    let total = HEADER + n + TRAILER;
    if f.len() < total {
        w.u8(0);
        w.i64(start as i64);
        w.i64(total as i64);
        return;
    }
    let (p, tr) = (&f[HEADER..HEADER + n], &f[HEADER + n..total]);
    if tr[0] != b'<' || &tr[1..5] != t || tr[7] != b'>' {
        return fail(w, start + total, 2, "rodapé STCP inválido");
    }
    if u16::from_le_bytes([tr[5], tr[6]]) != checksum(p) {
        return fail(w, start + total, 3, "");
    }
    w.u8(1);
    w.i64((start + total) as i64);
    w.u8((t == b"STNC") as u8);
    w.data(p);
}

/// O bloco de 64 bytes de um comando; o argumento (caminho) termina em NUL.
fn command(op: u16, sub: u16, arg: &str) -> Vec<u8> {
    let mut b = vec![0u8; COMMAND_LEN];
    b[8..10].copy_from_slice(&op.to_le_bytes());
    b[10..12].copy_from_slice(&sub.to_le_bytes());
    b[24..28].copy_from_slice(&1u32.to_le_bytes());
    b[ARG_AT..ARG_AT + arg.len()].copy_from_slice(arg.as_bytes());
    b
}

/// Nome simples (letras, dígitos, '_', '-', '.'), sem ser "." nem "..", que cabe com o prefixo
/// "1:/mem/" nos 31 bytes do argumento.
fn valid_name(name: &str) -> bool {
    !name.is_empty()
        && name != "."
        && name != ".."
        && PATH_PREFIX.len() + name.len() < COMMAND_LEN - ARG_AT
        && name.bytes().all(|c| c.is_ascii_alphanumeric() || b"_-.".contains(&c))
}

fn decode_command(p: &[u8], w: &mut Writer) {
    w.bool(p.len() == COMMAND_LEN);
    if p.len() != COMMAND_LEN {
        return;
    }
    w.u32(u16::from_le_bytes([p[8], p[9]]) as u32);
    w.u32(u16::from_le_bytes([p[10], p[11]]) as u32);
    w.str(&text(&p[ARG_AT..]));
}

/// Texto até o primeiro NUL.
fn text(b: &[u8]) -> String {
    let end = b.iter().position(|c| *c == 0).unwrap_or(b.len());
    String::from_utf8_lossy(&b[..end]).into_owned()
}

/// A listagem do painel: CSV com cabeçalho (as colunas valem pelo nome), linhas em CRLF.
fn session_list(d: &[u8], w: &mut Writer) -> Res<()> {
    let all = String::from_utf8_lossy(d);
    let mut lines = all.lines().filter(|l| !l.trim().is_empty());
    let header: Vec<&str> = match lines.next() {
        Some(h) => h.split(',').map(str::trim).collect(),
        None => {
            w.count(0);
            return Ok(());
        }
    };
    let col = |name: &str| header.iter().position(|h| *h == name);
    let (name, size) = match (col("name"), col("size")) {
        (Some(n), Some(s)) => (n, s),
        _ => return Err(Fault::new(DASH, 1, "listagem sem as colunas name e size")),
    };
    let cols = ["date", "hour", "nlap", "nbest", "best", "pilota", "track_name"].map(col);
    let num = |v: &str| -> Res<Option<i64>> {
        if v.is_empty() {
            return Ok(None);
        }
        v.parse().map(Some).map_err(|_| Fault::new(DASH, 2, format!("número inválido na listagem: {}", v)))
    };
    let mut rows = Vec::new();
    for line in lines {
        let f: Vec<&str> = line.split(',').map(str::trim).collect();
        let get = |i: Option<usize>| i.and_then(|i| f.get(i)).copied().unwrap_or("");
        if get(Some(name)).is_empty() {
            continue;
        }
        let bytes = num(get(Some(size)))?.unwrap_or(0);
        let laps = num(get(cols[2]))?.unwrap_or(0);
        rows.push((get(Some(name)), bytes, get(cols[0]), get(cols[1]), laps, num(get(cols[3]))?, num(get(cols[4]))?, get(cols[5]), get(cols[6])));
    }
    w.count(rows.len());
    for (n, s, date, hour, laps, nbest, best, driver, track) in rows {
        w.str(n);
        w.i64(s);
        w.str(date);
        w.str(hour);
        w.i64(laps);
        w.opt_i64(nbest);
        w.opt_i64(best);
        w.str(driver);
        w.str(track);
    }
    Ok(())
}

/// A resposta à sonda "aim-ka": o u32 do início diz o tamanho do datagrama; IP @8, nome @20 (47 B),
/// firmware 3 × u16 @88, serial @96, nome da rede @148 (47 B), identificador @196.
fn discovery(b: &[u8], w: &mut Writer) {
    let ok = b.len() >= 196 && u32::from_le_bytes([b[0], b[1], b[2], b[3]]) as usize == b.len();
    w.bool(ok);
    if !ok {
        return;
    }
    w.str(&format!("{}.{}.{}.{}", b[8], b[9], b[10], b[11]));
    w.str(&text(&b[20..67]));
    let fw: Vec<u16> = (0..3).map(|i| u16::from_le_bytes([b[88 + 2 * i], b[89 + 2 * i]])).collect();
    w.str(&if fw.iter().all(|v| *v == 0) { String::new() } else { format!("{}.{}.{}", fw[0], fw[1], fw[2]) });
    w.u32(u32::from_le_bytes([b[96], b[97], b[98], b[99]]));
    w.str(&text(&b[148..195]));
    let id = text(&b[196..]);
    w.opt_str(if id.is_empty() { None } else { Some(&id) });
}

/// "AiM-MYC6-…"/"AiM-M6-…" → 6, "AiM-MYC5-…"/"AiM-M5-…" → 5, o resto 0.
fn model(id: &str) -> u8 {
    let mut p = id.splitn(3, '-');
    match (p.next(), p.next(), p.next()) {
        (Some("AiM"), Some("MYC6" | "M6"), Some(_)) => 6,
        (Some("AiM"), Some("MYC5" | "M5"), Some(_)) => 5,
        _ => 0,
    }
}
