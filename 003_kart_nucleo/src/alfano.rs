//! Alfano 6 pelo Bluetooth: os quadros dos comandos, as respostas com soma, o diretório, as
//! entradas e o cabeçalho da memória do aparelho, e o `.alf`, o contêiner deste programa para uma
//! sessão baixada. Não há descrição pública da memória; estes layouts são os que o C# pede e os que
//! o stand-in `stubs/Alfano` grava. Tudo little-endian; flash apagada é 0xFF.
//!
//! - Quadro (258 B): código, 256 B de argumento, soma (mod 256) dos 257 bytes anteriores.
//!   PIN: os bytes do PIN no argumento; bloco e páginas: u32 número/endereço, u8 páginas.
//! - Resposta de bloco: 128 B + soma; de páginas: n × (256 B + soma).
//! - Diretório (bloco 15): u16 sessões, u16 bloco da primeira entrada, u32 ponteiro de escrita.
//! - Entrada (um bloco): u32 início, u32 tabela de voltas, u16 voltas, u32 melhor volta ms (0 = nenhuma).
//! - Sessão: cabeçalho de 512 B (data "DD/MM/AAAA", hora "HH:MM:SS", pista 32 B, piloto 32 B,
//!   u32 Next = onde começa a sessão seguinte), depois registros de 20 B: u32 ms, i32 lat e lon
//!   ×1e7, u16 velocidade ×100 km/h, u16 rpm, i16 temperatura ×10 °C, u8 satélites, u8 livre.
//! - Tabela de voltas: voltas + 2 registros de 82 u32 (tempo da volta em ms e parciais); o primeiro
//!   é a volta de saída, o último a de entrada; tempo 0 é volta que não houve.
//! - `.alf`: "ALF1", depois Data entrada, Data tabela, Data corpo (como vieram do aparelho).

use crate::codec::{write_session, Channel, Gps, Lap, LapKind, Session};
use crate::wire::{Fault, Reader, Res, Writer, ALFANO, XRK};

const FRAME: usize = 258;
const BLOCK: usize = 128;
const PAGE: usize = 256;
const HEADER: usize = 512;
const SAMPLE: usize = 20;
const LAP: usize = 4 * 82;
const MAGIC: &[u8; 4] = b"ALF1";

fn sum(b: &[u8]) -> u8 {
    b.iter().fold(0u8, |s, x| s.wrapping_add(*x))
}

fn u16_at(b: &[u8], p: usize) -> u16 {
    u16::from_le_bytes([b[p], b[p + 1]])
}

fn u32_at(b: &[u8], p: usize) -> u32 {
    u32::from_le_bytes(b[p..p + 4].try_into().unwrap())
}

fn i32_at(b: &[u8], p: usize) -> i32 {
    u32_at(b, p) as i32
}

/// O texto de um campo de tamanho fixo, até o primeiro NUL.
fn text(b: &[u8]) -> String {
    let end = b.iter().position(|&c| c == 0).unwrap_or(b.len());
    String::from_utf8_lossy(&b[..end]).trim_end().to_string()
}

fn frame(kind: u8, pin: &str, a: i64, count: i64) -> Res<Vec<u8>> {
    let mut f = vec![0u8; FRAME];
    f[0] = match kind {
        0 => 0x2D,
        1 => 0x36,
        2 => 0x2B,
        _ => 0x17,
    };
    match kind {
        0 => {
            let p = pin.as_bytes();
            if p.len() > PAGE {
                return Err(Fault::malformed());
            }
            f[1..1 + p.len()].copy_from_slice(p);
        }
        1 => {}
        _ => {
            let a = u32::try_from(a).map_err(|_| Fault::malformed())?;
            f[1..5].copy_from_slice(&a.to_le_bytes());
            f[5] = u8::try_from(count).map_err(|_| Fault::malformed())?;
        }
    }
    f[FRAME - 1] = sum(&f[..FRAME - 1]);
    Ok(f)
}

/// Confere `n` pedaços de `size` bytes, cada um seguido da sua soma, e devolve só os dados.
fn checked(reply: &[u8], n: usize, size: usize) -> Res<Vec<u8>> {
    if reply.len() < n.saturating_mul(size + 1) {
        return Err(Fault::new(ALFANO, 1, "SHORT_REPLY"));
    }
    let mut out = Vec::with_capacity(n * size);
    for c in reply.chunks_exact(size + 1).take(n) {
        if sum(&c[..size]) != c[size] {
            return Err(Fault::new(ALFANO, 2, "BAD_CHECKSUM"));
        }
        out.extend_from_slice(&c[..size]);
    }
    Ok(out)
}

/// Sessões, primeira entrada e ponteiro de escrita; `None` para um bloco apagado ou curto.
fn directory(b: &[u8]) -> Option<(u16, u16, u32)> {
    if b.len() < 8 || u16_at(b, 0) == 0xFFFF {
        return None;
    }
    Some((u16_at(b, 0), u16_at(b, 2), u32_at(b, 4)))
}

struct Entry {
    start: u32,
    lap_table: u32,
    laps: u16,
    best_ms: Option<u32>,
}

fn entry(b: &[u8]) -> Option<Entry> {
    if b.len() < 14 || u32_at(b, 0) == u32::MAX {
        return None;
    }
    let best = u32_at(b, 10);
    Some(Entry { start: u32_at(b, 0), lap_table: u32_at(b, 4), laps: u16_at(b, 8), best_ms: (best != 0).then_some(best) })
}

struct Header {
    date: String,
    time: String,
    track: String,
    driver: String,
    next: u32,
}

fn header(b: &[u8]) -> Option<Header> {
    if b.len() < 86 {
        return None;
    }
    let d = &b[..10];
    let date_ok = d.iter().enumerate().all(|(i, c)| if i == 2 || i == 5 { *c == b'/' } else { c.is_ascii_digit() });
    let time = text(&b[10..18]);
    if !date_ok || !time.contains(':') {
        return None;
    }
    Some(Header { date: text(d), time, track: text(&b[18..50]), driver: text(&b[50..82]), next: u32_at(b, 82) })
}

fn encode(entry: &[u8], sectors: &[u8], body: &[u8]) -> Vec<u8> {
    let mut w = Writer::new();
    w.b.extend_from_slice(MAGIC);
    w.data(entry);
    w.data(sectors);
    w.data(body);
    w.b
}

/// Lê o `.alf`: cabeçalho, voltas da tabela e os registros viram sessão, canais e GPS. Os erros
/// vão no domínio Xrk (1 não é .alf, 2 danificado, 3 sem volta, 4 sem GPS), a tabela que o leitor
/// do C# usa.
fn parse(file: &[u8]) -> Res<Session> {
    if file.len() < 4 || &file[..4] != MAGIC {
        return Err(Fault::new(XRK, 1, "não é um .alf"));
    }
    let damaged = || Fault::new(XRK, 2, ".alf danificado");
    let mut r = Reader::new(&file[4..]);
    let (e, sectors, body) = (r.data().map_err(|_| damaged())?, r.data().map_err(|_| damaged())?, r.data().map_err(|_| damaged())?);
    let e = entry(e).ok_or_else(damaged)?;
    let h = header(body).ok_or_else(damaged)?;
    let mut s = Session {
        driver: h.driver,
        track: h.track,
        // Data é DD/MM/AAAA no Alfano; a sessão leva MM/DD/AA como a do MyChron.
        date: format!("{}/{}/{}", &h.date[3..5], &h.date[..2], &h.date[8..10]),
        time: h.time,
        ..Default::default()
    };
    let last = e.laps as usize + 1;
    let mut t = 0.0;
    for (i, rec) in sectors.chunks_exact(LAP).take(last + 1).enumerate() {
        let ms = u32_at(rec, 0);
        if ms == 0 || ms == u32::MAX {
            continue;
        }
        let kind = if i == 0 { LapKind::Out } else if i == last { LapKind::In } else { LapKind::Timed };
        s.laps.push(Lap { number: i as i64, start: t, end: t + ms as f64 / 1000.0, kind });
        t += ms as f64 / 1000.0;
    }
    let mut rpm = Channel { id: "rpm".into(), name: "RPM".into(), unit: "rpm".into(), ..Default::default() };
    let mut temp = Channel { id: "t1".into(), name: "T1".into(), unit: "C".into(), ..Default::default() };
    let g: &mut Gps = &mut s.gps;
    for rec in body[HEADER.min(body.len())..].chunks_exact(SAMPLE) {
        let t = u32_at(rec, 0) as f64 / 1000.0;
        g.t.push(t);
        g.lat.push(i32_at(rec, 4) as f64 / 1e7);
        g.lon.push(i32_at(rec, 8) as f64 / 1e7);
        g.speed.push(u16_at(rec, 12) as f64 / 100.0);
        g.altitude.push(0.0);
        g.satellites.push(rec[18] as f64);
        g.pos_accuracy.push(0.0);
        g.speed_accuracy.push(0.0);
        g.course.push(None);
        for (c, v) in [(&mut rpm, u16_at(rec, 14) as f64), (&mut temp, u16_at(rec, 16) as i16 as f64 / 10.0)] {
            c.times.push(t);
            c.values.push(v);
        }
    }
    s.channels = vec![rpm, temp];
    // Como no .xrk: 3 sem volta, 4 sem GPS para a análise.
    if s.laps.is_empty() {
        return Err(Fault::new(XRK, 3, "nenhuma volta no arquivo"));
    }
    if s.gps.len() < 2 {
        return Err(Fault::new(XRK, 4, "GPS insuficiente"));
    }
    Ok(s)
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        80 => {
            let (kind, pin, a, count) = (r.u8()?, r.str()?, r.i64()?, r.i64()?);
            w.data(&frame(kind, &pin, a, count)?);
        }
        81 => w.data(&checked(r.data()?, 1, BLOCK)?),
        82 => {
            let reply = r.data()?;
            let n = usize::try_from(r.i64()?).map_err(|_| Fault::malformed())?;
            w.data(&checked(reply, n, PAGE)?);
        }
        83 => match directory(r.data()?) {
            Some((count, first, wp)) => {
                w.bool(true);
                w.i64(count as i64);
                w.i64(first as i64);
                w.i64(wp as i64);
            }
            None => w.bool(false),
        },
        84 => match entry(r.data()?) {
            Some(e) => {
                w.bool(true);
                w.i64(e.start as i64);
                w.i64(e.lap_table as i64);
                w.i64(e.laps as i64);
                w.opt_i64(e.best_ms.map(|b| b as i64));
            }
            None => w.bool(false),
        },
        85 => match header(r.data()?) {
            Some(h) => {
                w.bool(true);
                for s in [&h.date, &h.time, &h.track, &h.driver] {
                    w.str(s);
                }
                w.i64(h.next as i64);
            }
            None => w.bool(false),
        },
        87 => {
            let (e, sectors, body) = (r.data()?, r.data()?, r.data()?);
            w.data(&encode(e, sectors, body));
        }
        89 => write_session(w, &parse(r.data()?)?),
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

