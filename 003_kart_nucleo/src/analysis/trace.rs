//! O traçado de uma volta: o caminho do GPS reamostrado a cada metro (`LapTrace`), lido por
//! distância; delta e distâncias da referência sem alinhador, curvas e a melhor volta.

use crate::codec::{Gps, Lap, LapKind, Trace};
use crate::geo;

/// `LapTrace.Step`: reamostragem a cada metro.
pub const STEP: f64 = 1.0;
/// Uma volta com menos caminho que isso não tem traçado.
pub const MIN_LENGTH: f64 = 10.0;
/// Volta curta: menos que esta fração da mediana das voltas cronometradas; nunca é a melhor.
pub const SHORT_LAP: f64 = 0.9;
/// Curva: raio abaixo deste, em metros, medido em cordas de CORNER_CHORD metros.
pub const CORNER_RADIUS: f64 = 50.0;
pub const CORNER_CHORD: f64 = 5.0;
/// Os critérios de `TrackMap.MinSector` e `TrackMap.MinStraight`: curva mínima e reta mínima.
pub const MIN_CORNER: f64 = 5.0;
pub const MIN_STRAIGHT: f64 = 12.0;

pub fn length(t: &Trace) -> f64 {
    t.distance.last().copied().unwrap_or(0.0)
}

pub fn lower_bound(v: &[f64], x: f64) -> usize {
    v.partition_point(|a| *a < x)
}

/// A célula [i, i+1] de `v` que contém x e a fração dentro dela, presa de 0 a 1.
pub fn cell(v: &[f64], x: f64) -> (usize, f64) {
    if v.len() < 2 {
        return (0, 0.0);
    }
    let i = lower_bound(v, x).clamp(1, v.len() - 1) - 1;
    let span = v[i + 1] - v[i];
    (i, if span > 0.0 { ((x - v[i]) / span).clamp(0.0, 1.0) } else { 0.0 })
}

pub fn lerp(v: &[f64], (i, f): (usize, f64)) -> f64 {
    match v.len() {
        0 => 0.0,
        1 => v[0],
        _ => v[i] + (v[i + 1] - v[i]) * f,
    }
}

pub fn time_at(t: &Trace, d: f64) -> f64 {
    lerp(&t.time, cell(&t.distance, d))
}

pub fn point_at(t: &Trace, d: f64) -> (f64, f64) {
    let c = cell(&t.distance, d);
    (lerp(&t.x, c), lerp(&t.y, c))
}

/// As posições do GPS no referencial local da origem, já deslocadas.
pub fn project(g: &Gps, (lat0, lon0): (f64, f64), (dx, dy): (f64, f64)) -> (Vec<f64>, Vec<f64>) {
    g.lat.iter().zip(&g.lon).map(|(&la, &lo)| {
        let (x, y) = geo::xy(la, lo, lat0, lon0);
        (x + dx, y + dy)
    }).unzip()
}

/// Pontos (tempo, x, y) reamostrados a cada metro de caminho; o último ponto fecha o caminho.
pub fn resample(lap: Lap, pts: &[(f64, f64, f64)]) -> Option<Trace> {
    if pts.len() < 2 {
        return None;
    }
    let mut s = vec![0.0];
    for k in 1..pts.len() {
        s.push(s[k - 1] + (pts[k].1 - pts[k - 1].1).hypot(pts[k].2 - pts[k - 1].2));
    }
    let total = s[s.len() - 1];
    if !(total >= MIN_LENGTH) {
        return None;
    }
    let mut ds: Vec<f64> = (0..=(total / STEP) as usize).map(|k| k as f64 * STEP).collect();
    if total - ds[ds.len() - 1] > 1e-6 {
        ds.push(total);
    }
    let mut t = Trace { lap, distance: Vec::new(), time: Vec::new(), x: Vec::new(), y: Vec::new() };
    let mut j = 0;
    for d in ds {
        while j + 2 < pts.len() && s[j + 1] < d {
            j += 1;
        }
        let span = s[j + 1] - s[j];
        let f = if span > 0.0 { ((d - s[j]) / span).clamp(0.0, 1.0) } else { 0.0 };
        let (a, b) = (pts[j], pts[j + 1]);
        t.distance.push(d);
        t.time.push(a.0 + (b.0 - a.0) * f);
        t.x.push(a.1 + (b.1 - a.1) * f);
        t.y.push(a.2 + (b.2 - a.2) * f);
    }
    Some(t)
}

/// O traçado da volta: a posição interpolada no início e no fim dela e as amostras entre os dois;
/// tempo em segundos desde o início da volta.
pub fn make(lap: &Lap, t: &[f64], xs: &[f64], ys: &[f64]) -> Option<Trace> {
    let n = t.len();
    if n < 2 || !(lap.end > lap.start) {
        return None;
    }
    let at = |s: f64| {
        let c = cell(t, s);
        (s - lap.start, lerp(xs, c), lerp(ys, c))
    };
    let covered = |s: f64| s >= t[0] && s <= t[n - 1];
    let mut pts = Vec::new();
    if covered(lap.start) {
        pts.push(at(lap.start));
    }
    for k in 0..n {
        if t[k] > lap.start && t[k] < lap.end && xs[k].is_finite() && ys[k].is_finite() {
            pts.push((t[k] - lap.start, xs[k], ys[k]));
        }
    }
    if covered(lap.end) {
        pts.push(at(lap.end));
    }
    pts.retain(|p| p.1.is_finite() && p.2.is_finite());
    resample(lap.clone(), &pts)
}

/// Sem alinhador: a distância da referência na mesma fração da volta.
pub fn reference_distances(t: &Trace, r: &Trace) -> Vec<f64> {
    let (l, lr) = (length(t), length(r));
    let scale = if l > 0.0 { lr / l } else { 1.0 };
    t.distance.iter().map(|d| (d * scale).clamp(0.0, lr)).collect()
}

/// Tempo desta volta menos o da referência no mesmo ponto da pista: negativo = à frente.
pub fn delta(t: &Trace, r: &Trace) -> Vec<f64> {
    reference_distances(t, r).iter().zip(&t.time).map(|(&d, &s)| s - time_at(r, d)).collect()
}

/// O deslocamento médio que leva esta volta para cima da referência.
pub fn offset(t: &Trace, r: &Trace) -> (f64, f64) {
    let along = reference_distances(t, r);
    let n = along.len().min(t.x.len()).min(t.y.len());
    if n == 0 {
        return (0.0, 0.0);
    }
    let (mut sx, mut sy) = (0.0, 0.0);
    for i in 0..n {
        let (x, y) = point_at(r, along[i]);
        sx += x - t.x[i];
        sy += y - t.y[i];
    }
    (sx / n as f64, sy / n as f64)
}

pub struct Corner {
    pub start: f64,
    pub apex: f64,
    pub end: f64,
    pub left: bool,
}

/// Curvas: trechos em que a curvatura passa de 1/CORNER_RADIUS num mesmo sentido, juntando os
/// separados por menos de MIN_STRAIGHT e largando os menores que MIN_CORNER. O ápice é o ponto de
/// maior curvatura; positiva (anti-horária) é à esquerda.
pub fn corners(t: &Trace) -> Vec<Corner> {
    let l = length(t);
    let c = CORNER_CHORD;
    let mut runs: Vec<(Corner, f64)> = Vec::new();
    let mut d = c;
    while d <= l - c {
        let (a, p, b) = (point_at(t, d - c), point_at(t, d), point_at(t, d + c));
        let turn = (b.1 - p.1).atan2(b.0 - p.0) - (p.1 - a.1).atan2(p.0 - a.0);
        let k = (turn + std::f64::consts::PI).rem_euclid(2.0 * std::f64::consts::PI) - std::f64::consts::PI;
        let k = k / c;
        if k.abs() > 1.0 / CORNER_RADIUS {
            match runs.last_mut() {
                Some((r, m)) if r.left == (k > 0.0) && d - r.end < MIN_STRAIGHT => {
                    r.end = d;
                    if k.abs() > *m {
                        *m = k.abs();
                        r.apex = d;
                    }
                }
                _ => runs.push((Corner { start: d, apex: d, end: d, left: k > 0.0 }, k.abs())),
            }
        }
        d += STEP;
    }
    runs.into_iter().map(|r| r.0).filter(|r| r.end - r.start >= MIN_CORNER).collect()
}

/// A mais rápida das voltas cronometradas que não são curtas.
pub fn best(laps: &[Lap], lengths: &[f64]) -> Option<usize> {
    let timed: Vec<usize> = (0..laps.len()).filter(|&i| laps[i].kind == LapKind::Timed && lengths[i] > 0.0).collect();
    let mut ls: Vec<f64> = timed.iter().map(|&i| lengths[i]).collect();
    ls.sort_by(f64::total_cmp);
    let median = *ls.get(ls.len() / 2)?;
    timed.into_iter()
        .filter(|&i| lengths[i] >= SHORT_LAP * median)
        .min_by(|&a, &b| (laps[a].end - laps[a].start).total_cmp(&(laps[b].end - laps[b].start)))
}
