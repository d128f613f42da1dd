//! O log `.xrk` do MyChron (o `.xrz` chega já inflado): `XrkParse`, `GpsChannels` e `XrkUnit`.
//! Um fluxo de mensagens de cabeçalho `<hTOKN…>` (esquema `CNF`, metadados, `LAP`, `GPS`) e de
//! amostras `(S`/`(G`/`(M`/`(c`; tudo little-endian, tempos do logger em ms.

use crate::codec::{self, Channel, Gps, Lap, LapKind, Session};
use crate::wire::{Fault, Reader, Res, Writer, XRK};
use std::collections::HashMap;

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        10 => codec::write_session(w, &parse(r.data()?)?),
        11 => codec::write_channels(w, &gps_channels(&codec::read_gps(r)?)),
        12 => w.str(unit(r.u8()?)),
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

/// Códigos do domínio Xrk que `XrkReader.Error` traduz: 1 não é xrk, 2 danificado, 3 sem voltas, 4 sem GPS.
fn fail(code: u32, why: &str) -> Fault {
    Fault::new(XRK, code, why)
}

fn cut() -> Fault {
    fail(2, "arquivo .xrk cortado no meio de uma mensagem")
}

/// Unidade do código de grandeza do CHS (bits baixos; o bit 7 é "calibrado", e 21 calibrado é V).
pub fn unit(q: u8) -> &'static str {
    if q == 0x95 {
        return "V";
    }
    match q & 0x7F {
        1 | 33 => "%",
        3 => "g",
        4 => "deg",
        5 => "deg/s",
        9 => "Hz",
        11 => "#",
        12 => "mm",
        14 => "bar",
        15 => "rpm",
        16 | 20 => "km/h",
        17 => "C",
        18 => "ms",
        19 => "Nm",
        21 => "mV",
        22 => "l",
        24 => "l/s",
        27 => "A",
        30 => "lambda",
        31 => "gear",
        43 => "kg",
        _ => "",
    }
}

fn u16at(b: &[u8], p: usize) -> u16 {
    u16::from_le_bytes([b[p], b[p + 1]])
}
fn u32at(b: &[u8], p: usize) -> u32 {
    u32::from_le_bytes(b[p..p + 4].try_into().unwrap())
}
fn i32at(b: &[u8], p: usize) -> i32 {
    u32at(b, p) as i32
}

/// Texto ASCII terminado (ou completado) por NUL.
fn text(b: &[u8]) -> String {
    let end = b.iter().position(|&c| c == 0).unwrap_or(b.len());
    String::from_utf8_lossy(&b[..end]).trim().to_string()
}

/// Meia precisão IEEE 754 (decoder 20).
fn half(h: u16) -> f64 {
    let (e, m) = ((h >> 10) & 0x1F, (h & 0x3FF) as f64);
    let v = match e {
        0 => m * 2f64.powi(-24),
        31 => if m == 0.0 { f64::INFINITY } else { f64::NAN },
        _ => (1.0 + m / 1024.0) * 2f64.powi(e as i32 - 15),
    };
    if h & 0x8000 != 0 { -v } else { v }
}

/// Um canal do CHS.
struct Def {
    name: String,
    unit: u8,
    decoder: u8,
    size: usize,
    period: i32,
}

impl Def {
    /// Valor de uma amostra conforme o decoder; None = codificação desconhecida (o canal sai).
    fn value(&self, d: &[u8]) -> Option<f64> {
        let need = match self.decoder {
            0 | 3 | 6 | 8 | 12 | 22 | 24 | 26 | 27 | 31 | 32 | 33 | 37 | 38 | 39 => 4,
            1 | 4 | 11 | 15 | 20 => 2,
            13 => 1,
            _ => return None,
        };
        if d.len() < need {
            return None;
        }
        let v = match self.decoder {
            1 => u16at(d, 0) as f64,
            20 => half(u16at(d, 0)),
            4 | 11 => u16at(d, 0) as i16 as f64,
            6 => f32::from_bits(u32at(d, 0)) as f64,
            13 => d[0] as f64,
            15 => match d[0] {
                b'N' => 0.0,
                c @ b'1'..=b'6' => (c - b'0') as f64,
                _ => u16at(d, 0) as f64,
            },
            _ => i32at(d, 0) as f64,
        };
        Some(if self.unit == 0x95 { v / 1000.0 } else { v })
    }
    /// Os canais digitais (inteiros, estados, marcha) não se interpolam.
    fn stepped(&self) -> bool {
        !matches!(self.decoder, 1 | 6 | 20)
    }
}

#[derive(Default)]
struct Log {
    defs: HashMap<u16, Def>,
    groups: HashMap<u16, Vec<u16>>,
    /// Amostras por canal (tempo do logger, valor) e o último tempo guardado de cada grupo.
    samples: HashMap<u16, Vec<(i32, f64)>>,
    group_last: HashMap<u16, i32>,
    /// Cabeçalhos de texto: vale a última cópia.
    tags: HashMap<[u8; 4], String>,
    /// Marcadores LAP: (segmento, número, duração, fim).
    laps: Vec<(u8, u16, i32, i32)>,
    gps: Vec<u8>,
}

impl Log {
    /// Percorre um fluxo de mensagens (o arquivo ou o corpo de um CNF).
    fn walk(&mut self, b: &[u8]) -> Res<()> {
        let mut p = 0;
        while p < b.len() {
            p += if b[p..].starts_with(b"<h") {
                self.header(b, p)?
            } else if b[p] == b'(' && p + 1 < b.len() {
                self.data(b, p)?.unwrap_or(1)
            } else {
                1 // byte sem sentido: pula e tenta de novo
            };
        }
        Ok(())
    }

    /// `<h` token[4] len:i32 versão `>` payload `<` token soma:u16 `>`; devolve o tamanho.
    fn header(&mut self, b: &[u8], p: usize) -> Res<usize> {
        if b.len() < p + 12 {
            return Err(cut());
        }
        let tok: [u8; 4] = b[p + 2..p + 6].try_into().unwrap();
        let n = i32at(b, p + 6);
        if n < 0 || b[p + 11] != b'>' {
            return Err(fail(2, "cabeçalho de mensagem inválido"));
        }
        let (n, q) = (n as usize, p + 12);
        if b.len() - q < n + 8 {
            return Err(cut());
        }
        let pl = &b[q..q + n];
        let sum = pl.iter().fold(0u16, |s, &c| s.wrapping_add(c as u16));
        if b[q + n] != b'<' || b[q + n + 1..q + n + 5] != tok || u16at(b, q + n + 5) != sum || b[q + n + 7] != b'>' {
            return Err(fail(2, "mensagem com fecho ou soma errada"));
        }
        match &tok {
            b"CNF " => self.walk(pl)?,
            b"CHS " if n >= 73 => {
                let name = match text(&pl[32..56]) {
                    s if s.is_empty() => text(&pl[24..32]),
                    s => s,
                };
                let period = (u32at(pl, 64) / 1000) as i32;
                self.defs.insert(u16at(pl, 0), Def { name, unit: pl[12], decoder: pl[20], size: pl[72] as usize, period });
            }
            b"GRP " if n >= 4 => {
                let k = (u16at(pl, 2) as usize).min((n - 4) / 2);
                self.groups.insert(u16at(pl, 0), (0..k).map(|i| u16at(pl, 4 + 2 * i)).collect());
            }
            b"LAP " if n >= 20 => {
                let end = if n >= 32 { i32at(pl, 28) } else { i32at(pl, 16) };
                self.laps.push((pl[1], u16at(pl, 2), i32at(pl, 4), end));
            }
            b"GPS " | b"GPS1" => self.gps.extend_from_slice(pl),
            b"TRK " => {
                self.tags.insert(tok, text(&pl[..n.min(32)]));
            }
            b"RCR " | b"VEH " | b"CMP " | b"TMD " | b"TMT " => {
                self.tags.insert(tok, text(pl));
            }
            _ => {}
        }
        Ok(20 + n)
    }

    /// Uma mensagem de amostras; None quando não é uma (o laço pula um byte).
    fn data(&mut self, b: &[u8], p: usize) -> Res<Option<usize>> {
        let size = |c: u16| self.defs.get(&c).map(|d| d.size);
        let avail = b.len() - p;
        let (total, chans): (usize, Vec<u16>) = match b[p + 1] {
            b'S' | b'M' | b'G' if avail < 8 => return Err(cut()),
            b'S' => match size(u16at(b, p + 6)) {
                Some(s) => (9 + s, vec![u16at(b, p + 6)]),
                None => return Ok(None),
            },
            b'M' => match (size(u16at(b, p + 6)), avail >= 10) {
                (Some(s), true) => (11 + s * u16at(b, p + 8) as usize, vec![u16at(b, p + 6)]),
                (Some(_), false) => return Err(cut()),
                _ => return Ok(None),
            },
            b'G' => match self.groups.get(&u16at(b, p + 6)) {
                Some(m) if m.iter().all(|&c| size(c).is_some()) => {
                    (9 + m.iter().map(|&c| size(c).unwrap()).sum::<usize>(), m.clone())
                }
                _ => return Ok(None),
            },
            // Expansões: V1 traz um canal (campo >> 3); V2/V3 só se pulam.
            b'c' if avail < 7 => return Err(cut()),
            b'c' => match (b[p + 2], b[p + 6]) {
                (0, 0x06) => match size(u16at(b, p + 3) >> 3) {
                    Some(s) => (12 + s, vec![u16at(b, p + 3) >> 3]),
                    None => return Ok(None),
                },
                (0, 0x08) => (16, vec![]),
                (1, 0x02) => (10, vec![]),
                _ => return Ok(None),
            },
            _ => return Ok(None),
        };
        if avail < total {
            return Err(cut());
        }
        if b[p + total - 1] != b')' {
            return Ok(None);
        }
        match b[p + 1] {
            b'S' => self.push(chans[0], i32at(b, p + 2), &b[p + 8..p + total - 1]),
            b'c' if !chans.is_empty() => self.push(chans[0], i32at(b, p + 7), &b[p + 11..p + total - 1]),
            b'M' => {
                let (c, tc) = (chans[0], i32at(b, p + 2));
                let (s, step) = (self.defs[&c].size, self.defs[&c].period);
                for (i, d) in b[p + 10..p + total - 1].chunks_exact(s.max(1)).enumerate() {
                    self.push(c, tc.wrapping_add((i as i32).wrapping_mul(step)), d);
                }
            }
            b'G' => {
                let (g, tc) = (u16at(b, p + 6), i32at(b, p + 2));
                if self.group_last.get(&g).map_or(true, |&l| tc > l) {
                    self.group_last.insert(g, tc);
                    let mut o = p + 8;
                    for c in chans {
                        let s = self.defs[&c].size;
                        self.push(c, tc, &b[o..o + s]);
                        o += s;
                    }
                }
            }
            _ => {}
        }
        Ok(Some(total))
    }

    /// Guarda a amostra só se o tempo avança (retransmissões repetem tempos já vistos).
    fn push(&mut self, c: u16, tc: i32, d: &[u8]) {
        let Some(v) = self.defs[&c].value(d) else { return };
        let s = self.samples.entry(c).or_default();
        if s.last().map_or(true, |&(l, _)| tc > l) {
            s.push((tc, v));
        }
    }
}

/// GPS: registros de 56 bytes (tempo do logger + NAV-SOL) com fix 2D/3D, em ECEF cm e cm/s.
/// O tempo do logger perde os 16 bits altos em alguns firmwares; quando o salto não bate com o
/// iTOW do receptor, o iTOW manda.
fn gps_fixes(raw: &[u8]) -> Res<Vec<(i32, [f64; 7], Option<f64>)>> {
    if raw.len() % 56 != 0 {
        return Err(fail(2, "registros de GPS incompletos"));
    }
    let (a, f) = (6_378_137.0, 1.0 / 298.257_223_563);
    let e2 = f * (2.0 - f);
    let mut out = Vec::new();
    let mut prev: Option<(i32, u32)> = None;
    for r in raw.chunks_exact(56).filter(|r| r[14] >= 2) {
        let (mut tc, itow) = (i32at(r, 0), u32at(r, 4));
        if let Some((ptc, pitow)) = prev {
            let dt = itow.wrapping_sub(pitow) as i32;
            if (tc as i64 - ptc as i64 - dt as i64).abs() > 1000 {
                tc = ptc.wrapping_add(dt);
            }
            if tc <= ptc {
                continue;
            }
        }
        prev = Some((tc, itow));
        let g = |o: usize| i32at(r, o) as f64 / 100.0;
        let (x, y, z) = (g(16), g(20), g(24));
        let lon = y.atan2(x);
        let p = x.hypot(y);
        let (mut lat, mut h) = (z.atan2(p * (1.0 - e2)), 0.0);
        for _ in 0..6 {
            let n = a / (1.0 - e2 * lat.sin().powi(2)).sqrt();
            h = p / lat.cos() - n;
            lat = z.atan2(p * (1.0 - e2 * n / (n + h)));
        }
        let (vx, vy, vz) = (g(32), g(36), g(40));
        let ve = -lon.sin() * vx + lon.cos() * vy;
        let vn = -lat.sin() * lon.cos() * vx - lat.sin() * lon.sin() * vy + lat.cos() * vz;
        let v = ve.hypot(vn);
        let course = (v > 0.0).then(|| ve.atan2(vn).to_degrees().rem_euclid(360.0));
        let cols = [lat.to_degrees(), lon.to_degrees(), v * 3.6, h, r[51] as f64, u32at(r, 28) as f64 / 100.0, u32at(r, 44) as f64 * 3.6 / 100.0];
        out.push((tc, cols, course));
    }
    Ok(out)
}

pub fn parse(b: &[u8]) -> Res<Session> {
    if !b.starts_with(b"<hCNF") {
        return Err(fail(1, "não é um .xrk do MyChron"));
    }
    let mut log = Log::default();
    log.walk(b)?;
    let fixes = gps_fixes(&log.gps)?;

    // Voltas: só os marcadores de volta inteira (segmento 0), sem repetições; um salto de 2 tem
    // a volta que falta no meio, um salto maior ou para trás é descartado.
    let mut laps: Vec<(i64, i32, i32)> = Vec::new();
    for &(seg, num, dur, end) in &log.laps {
        let num = num as i64;
        match laps.last().copied() {
            _ if seg != 0 => continue,
            Some((last, _, prev_end)) if num == last + 2 => {
                laps.push((last + 1, prev_end, end.wrapping_sub(dur)));
            }
            Some((last, _, _)) if num != last + 1 => continue,
            _ => {}
        }
        laps.push((num, end.wrapping_sub(dur), end));
    }
    laps.retain(|&(_, s, e)| e > s);
    if laps.is_empty() {
        return Err(fail(3, "nenhuma volta no arquivo"));
    }
    if fixes.len() < 2 {
        return Err(fail(4, "GPS insuficiente"));
    }

    // Origem da sessão: o que vier primeiro entre a 1ª volta, cada canal e o GPS.
    let origin = log.samples.values().filter_map(|s| s.first().map(|x| x.0)).chain([laps[0].1, fixes[0].0]).min().unwrap();
    let sec = |tc: i32| (tc as i64 - origin as i64) as f64 / 1000.0;
    let n = laps.len();
    let laps = laps
        .iter()
        .enumerate()
        .map(|(i, &(number, s, e))| Lap {
            number,
            start: sec(s),
            end: sec(e),
            kind: if i == 0 { LapKind::Out } else if i + 1 == n { LapKind::In } else { LapKind::Timed },
        })
        .collect();

    let mut ids: Vec<&u16> = log.samples.keys().collect();
    ids.sort();
    let channels = ids
        .into_iter()
        .map(|c| {
            let (d, s) = (&log.defs[c], &log.samples[c]);
            Channel {
                id: d.name.to_lowercase(),
                name: d.name.clone(),
                unit: unit(d.unit).to_string(),
                times: s.iter().map(|x| sec(x.0)).collect(),
                values: s.iter().map(|x| x.1).collect(),
                stepped: d.stepped(),
            }
        })
        .collect();

    let mut gps = Gps::default();
    for (tc, c, course) in &fixes {
        gps.t.push(sec(*tc));
        for (col, v) in [&mut gps.lat, &mut gps.lon, &mut gps.speed, &mut gps.altitude, &mut gps.satellites, &mut gps.pos_accuracy, &mut gps.speed_accuracy].into_iter().zip(c) {
            col.push(*v);
        }
        gps.course.push(*course);
    }

    let tag = |t: &[u8; 4]| log.tags.get(t).cloned().unwrap_or_default();
    Ok(Session {
        driver: tag(b"RCR "),
        track: tag(b"TRK "),
        vehicle: tag(b"VEH "),
        championship: tag(b"CMP "),
        date: tag(b"TMD "),
        time: tag(b"TMT "),
        laps,
        channels,
        gps,
    })
}

/// Um canal por grandeza do GPS, cada valor no tempo da própria amostra (o rumo só onde existe).
pub fn gps_channels(g: &Gps) -> Vec<Channel> {
    let col = |name: &str, unit: &str, v: &[f64], stepped: bool| Channel {
        id: name.to_lowercase(),
        name: name.to_string(),
        unit: unit.to_string(),
        times: g.t.clone(),
        values: v.to_vec(),
        stepped,
    };
    let (t, v): (Vec<f64>, Vec<f64>) = g.t.iter().zip(&g.course).filter_map(|(t, c)| c.map(|c| (*t, c))).unzip();
    vec![
        col("GPS Speed", "km/h", &g.speed, false),
        col("GPS Latitude", "deg", &g.lat, false),
        col("GPS Longitude", "deg", &g.lon, false),
        col("GPS Altitude", "m", &g.altitude, false),
        col("GPS Nsat", "#", &g.satellites, true),
        col("GPS PosAccuracy", "m", &g.pos_accuracy, false),
        col("GPS SpdAccuracy", "km/h", &g.speed_accuracy, false),
        Channel { times: t, ..col("GPS Heading", "deg", &v, false) },
    ]
}
