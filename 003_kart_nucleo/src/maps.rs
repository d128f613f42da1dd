//! Mapas de pista (ops 70–77): o traçado em pontos a cada `STEP` metros, as curvas deduzidas
//! dele, os setores (cada um guardado pela distância em que acaba) e o casamento com uma volta.

use crate::codec::{read_trace, write_trace, Lap, LapKind, Trace};
use crate::analysis::trace::{self, Corner};
use crate::geo;
use crate::wire::{Fault, Reader, Res, Writer};

/// `TrackMap.Step`: metros entre pontos do mapa.
const STEP: f64 = 2.0;
/// `TrackMap.MinSector`: o menor setor. As curvas vêm de `trace::corners`.
const MIN_SECTOR: f64 = 5.0;
/// Distância (m) até a qual uma volta ainda passa "em cima" do mapa.
const MATCH_DISTANCE: f64 = 25.0;
/// Fração da volta que tem de estar em cima do mapa.
const MATCH_SHARE: f64 = 0.9;

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        70 => {
            let t = read_trace(r)?;
            let (lat0, lon0) = if r.bool()? { (r.f64()?, r.f64()?) } else { (0.0, 0.0) };
            let pts = resample(&t.x, &t.y, STEP);
            let ll: Vec<(f64, f64)> = pts.iter().map(|&(x, y)| geo::lat_lon(x, y, lat0, lon0)).collect();
            write_points(w, &ll);
            // Se o traçado fecha a volta.
            w.bool(pts.len() > 2 && dist(pts[0], pts[pts.len() - 1]) <= 5.0 * STEP);
            let sectors = sectors_of(&pts);
            w.count(sectors.len());
            for (name, end, corners) in sectors {
                w.str(&name);
                w.f64(end);
                w.count(corners.len());
                for (n, c) in corners {
                    w.i64(n as i64);
                    w.f64(c.start);
                    w.f64(c.apex);
                    w.f64(c.end);
                    w.bool(c.left);
                }
            }
        }
        71 => {
            let ll = read_points(r)?;
            let (lat0, lon0) = (r.f64()?, r.f64()?);
            let xy = to_xy(&ll, lat0, lon0);
            let pts = resample(&xy.iter().map(|p| p.0).collect::<Vec<_>>(), &xy.iter().map(|p| p.1).collect::<Vec<_>>(), 1.0);
            write_trace(w, &Trace {
                lap: Lap { number: 0, start: 0.0, end: 0.0, kind: LapKind::Timed },
                distance: (0..pts.len()).map(|i| i as f64).collect(),
                time: vec![0.0; pts.len()],
                x: pts.iter().map(|p| p.0).collect(),
                y: pts.iter().map(|p| p.1).collect(),
            });
        }
        72 => {
            let ll = read_points(r)?;
            let (lat0, lon0) = ll.first().copied().unwrap_or((0.0, 0.0));
            let sectors = sectors_of(&to_xy(&ll, lat0, lon0));
            w.count(sectors.len());
            for (name, end, _) in sectors {
                w.str(&name);
                w.f64(end);
            }
        }
        73 => {
            let (ends, total, d) = (r.f64s()?, r.f64()?, r.f64()?);
            w.opt_i64(add_split(&ends, total, d).map(|s| s as i64));
        }
        74 => {
            let (ends, after, d) = (r.f64s()?, r.i64()?, r.f64()?);
            w.opt_f64(move_split(&ends, after, d));
        }
        75 => {
            let ll = read_points(r)?;
            let (x, y, lat0, lon0) = (r.f64()?, r.f64()?, r.f64()?, r.f64()?);
            let pts = to_xy(&ll, lat0, lon0);
            let mut best = (f64::INFINITY, 0.0);
            for (i, s) in pts.windows(2).enumerate() {
                let (dx, dy) = (s[1].0 - s[0].0, s[1].1 - s[0].1);
                let len2 = dx * dx + dy * dy;
                let u = if len2 > 0.0 { (((x - s[0].0) * dx + (y - s[0].1) * dy) / len2).clamp(0.0, 1.0) } else { 0.0 };
                let e = dist((x, y), (s[0].0 + u * dx, s[0].1 + u * dy));
                if e < best.0 {
                    best = (e, (i as f64 + u) * STEP);
                }
            }
            w.f64(best.1);
        }
        76 => {
            let ll = read_points(r)?;
            let t = read_trace(r)?;
            let (lat0, lon0) = (r.f64()?, r.f64()?);
            let map = to_xy(&ll, lat0, lon0);
            let lap: Vec<(f64, f64)> = t.x.iter().zip(&t.y).map(|(&x, &y)| (x, y)).collect();
            let near = |p: (f64, f64), line: &[(f64, f64)]| line.iter().any(|&q| dist(p, q) <= MATCH_DISTANCE);
            // Todo o mapa perto da volta, e quase toda a volta perto do mapa.
            let ok = !map.is_empty()
                && !lap.is_empty()
                && map.iter().step_by(3).all(|&p| near(p, &lap))
                && lap.iter().step_by(3).filter(|&&p| near(p, &map)).count() as f64 >= MATCH_SHARE * lap.len().div_ceil(3) as f64;
            w.bool(ok);
        }
        77 => {
            let (n, length) = (r.i64()?, r.f64()?);
            let n = n.max(0);
            w.count(n as usize);
            for k in 1..=n {
                w.str(&format!("Setor {}", k));
                w.f64(if k == n { length } else { length * k as f64 / n as f64 });
            }
        }
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

fn read_points(r: &mut Reader) -> Res<Vec<(f64, f64)>> {
    let (lat, lon) = (r.f64s()?, r.f64s()?);
    if lat.len() != lon.len() {
        return Err(Fault::malformed());
    }
    Ok(lat.into_iter().zip(lon).collect())
}

fn write_points(w: &mut Writer, p: &[(f64, f64)]) {
    w.f64s(&p.iter().map(|p| p.0).collect::<Vec<_>>());
    w.f64s(&p.iter().map(|p| p.1).collect::<Vec<_>>());
}

fn to_xy(ll: &[(f64, f64)], lat0: f64, lon0: f64) -> Vec<(f64, f64)> {
    ll.iter().map(|&(a, b)| geo::xy(a, b, lat0, lon0)).collect()
}

fn dist(a: (f64, f64), b: (f64, f64)) -> f64 {
    (a.0 - b.0).hypot(a.1 - b.1)
}

/// Pontos a cada `step` metros ao longo da linha, a começar no primeiro.
fn resample(xs: &[f64], ys: &[f64], step: f64) -> Vec<(f64, f64)> {
    let n = xs.len().min(ys.len());
    let mut out = Vec::new();
    if n == 0 {
        return out;
    }
    out.push((xs[0], ys[0]));
    let (mut next, mut done) = (step, 0.0);
    for i in 1..n {
        let seg = dist((xs[i - 1], ys[i - 1]), (xs[i], ys[i]));
        if !seg.is_finite() {
            continue;
        }
        while seg > 0.0 && next <= done + seg {
            let u = (next - done) / seg;
            out.push((xs[i - 1] + u * (xs[i] - xs[i - 1]), ys[i - 1] + u * (ys[i] - ys[i - 1])));
            next += step;
        }
        done += seg;
    }
    out
}

/// As curvas do traçado (pontos a cada `STEP`), em metros ao longo dele.
fn corners(p: &[(f64, f64)]) -> Vec<Corner> {
    let line = Trace {
        lap: Lap { number: 0, start: 0.0, end: 0.0, kind: LapKind::Timed },
        distance: (0..p.len()).map(|i| i as f64 * STEP).collect(),
        time: vec![0.0; p.len()],
        x: p.iter().map(|q| q.0).collect(),
        y: p.iter().map(|q| q.1).collect(),
    };
    trace::corners(&line)
}

/// Um setor por curva, cada um acabando no meio da reta depois dela; o último vai até o fim.
fn sectors_of(p: &[(f64, f64)]) -> Vec<(String, f64, Vec<(usize, Corner)>)> {
    let length = p.len().saturating_sub(1) as f64 * STEP;
    let cs = corners(p);
    if cs.is_empty() {
        return vec![("Setor 1".to_string(), length, Vec::new())];
    }
    let ends: Vec<f64> = (0..cs.len()).map(|k| if k + 1 < cs.len() { (cs[k].end + cs[k + 1].start) / 2.0 } else { length }).collect();
    cs.into_iter()
        .enumerate()
        .zip(ends)
        .map(|((k, c), end)| (format!("Curva {}", k + 1), end, vec![(k + 1, c)]))
        .collect()
}

/// O setor que contém `d`; nenhum se `d` cai a menos de `MIN_SECTOR` de uma borda.
fn add_split(ends: &[f64], total: f64, d: f64) -> Option<usize> {
    let last = ends.len().checked_sub(1)?;
    let s = ends.iter().position(|&e| e > d).unwrap_or(last).min(last);
    let start = if s == 0 { 0.0 } else { ends[s - 1] };
    let end = if s == last { total } else { ends[s] };
    (d - start >= MIN_SECTOR && end - d >= MIN_SECTOR).then_some(s)
}

/// A nova fronteira depois do setor `after`, presa entre as vizinhas com `MIN_SECTOR` de folga.
fn move_split(ends: &[f64], after: i64, d: f64) -> Option<f64> {
    let a = usize::try_from(after).ok().filter(|&a| a + 1 < ends.len())?;
    let lo = if a == 0 { 0.0 } else { ends[a - 1] } + MIN_SECTOR;
    let hi = ends[a + 1] - MIN_SECTOR;
    (lo <= hi).then(|| d.clamp(lo, hi))
}
