//! Gates, cruzamentos, a linha média, o corte das voltas no gate e o alinhador (`LapAligner`):
//! cada volta é lida pelas estações de um eixo, de gate em gate, e não pela própria distância.

use super::trace::{self, length, lerp, point_at, time_at, STEP};
use crate::codec::{Gps, Lap, LapKind, Trace};

/// `TrackGate.Crossings`: passos maiores que isso são buracos do GPS, não cruzamentos.
pub const MAX_STEP: f64 = 60.0;
/// Um cruzamento só vale a menos desta fração do eixo de onde a volta deveria passar.
pub const REACH: f64 = 0.25;
/// A volta acompanha o percurso quando cruza pelo menos esta fração dos gates.
pub const FOLLOW_SHARE: f64 = 0.9;
/// `LapCutter.Cut`: janela, em segundos, entre a volta do cronômetro e o cruzamento do gate.
pub const CUT_WINDOW: f64 = 8.0;
/// Os padrões de `TrackLine.Average`.
pub const LINE_HALF_WIDTH: f64 = 10.0;
pub const LINE_PASSES: u32 = 2;
/// Deslocamento entre sessões: passadas, um ponto a cada SHIFT_STRIDE e o alcance, em metros.
pub const SHIFT_PASSES: usize = 3;
pub const SHIFT_STRIDE: usize = 5;
pub const SHIFT_REACH: f64 = 30.0;
/// `DeltaCheck.Tolerance`, em segundos; acima de DELTA_WRONG o delta está errado.
pub const DELTA_TOLERANCE: f64 = 0.02;
pub const DELTA_WRONG: f64 = 0.5;
/// Um buraco maior que isso, em segundos, entre pontos crus do GPS.
pub const GPS_GAP: f64 = 1.0;

pub type Shift = (f64, f64);

#[derive(Debug, Clone, Copy)]
pub struct Gate {
    pub x: f64,
    pub y: f64,
    pub dx: f64,
    pub dy: f64,
    pub half_width: f64,
    pub station: f64,
}

impl Gate {
    pub fn along(&self, px: f64, py: f64) -> f64 {
        (px - self.x) * self.dx + (py - self.y) * self.dy
    }
    pub fn lateral(&self, px: f64, py: f64) -> f64 {
        -(px - self.x) * self.dy + (py - self.y) * self.dx
    }
    /// `TrackGate.On`: a direção é a corda de três metros para cada lado da estação.
    pub fn on(line: &Trace, station: f64, half_width: f64) -> Option<Gate> {
        let l = length(line);
        if line.x.len() <= 3 || l <= 6.0 {
            return None;
        }
        let (x, y) = point_at(line, station);
        let (ax, ay) = point_at(line, (station - 3.0).max(0.0));
        let (bx, by) = point_at(line, (station + 3.0).min(l));
        let n = (bx - ax).hypot(by - ay);
        (n > 0.5).then(|| Gate { x, y, dx: (bx - ax) / n, dy: (by - ay) / n, half_width, station })
    }
}

/// Um cruzamento para a frente do segmento k→k+1, na fração f, com o afastamento lateral.
pub struct Cross {
    pub k: usize,
    pub f: f64,
    pub lateral: f64,
}

impl Cross {
    pub fn of(&self, v: &[f64]) -> f64 {
        lerp(v, (self.k, self.f))
    }
}

pub fn crossings(g: &Gate, xs: &[f64], ys: &[f64], max_step: f64) -> Vec<Cross> {
    let mut out = Vec::new();
    for k in 0..xs.len().min(ys.len()).saturating_sub(1) {
        let (a0, a1) = (g.along(xs[k], ys[k]), g.along(xs[k + 1], ys[k + 1]));
        if !(a0 < 0.0 && a1 >= 0.0) || (xs[k + 1] - xs[k]).hypot(ys[k + 1] - ys[k]) >= max_step {
            continue;
        }
        let f = a0 / (a0 - a1);
        let lateral = g.lateral(xs[k] + (xs[k + 1] - xs[k]) * f, ys[k] + (ys[k + 1] - ys[k]) * f);
        if lateral.abs() <= g.half_width {
            out.push(Cross { k, f, lateral });
        }
    }
    out
}

/// Metros percorridos ao longo de xs/ys em cada ponto.
pub fn travelled(xs: &[f64], ys: &[f64]) -> Vec<f64> {
    let mut s = Vec::with_capacity(xs.len());
    for k in 0..xs.len().min(ys.len()) {
        s.push(if k == 0 { 0.0 } else { s[k - 1] + (xs[k] - xs[k - 1]).hypot(ys[k] - ys[k - 1]) });
    }
    s
}

/// O cruzamento do traçado com o gate mais perto da distância esperada, depois de `after`:
/// (distância na volta, afastamento lateral).
fn nearest(g: &Gate, t: &Trace, expected: f64, reach: f64, after: f64) -> Option<(f64, f64)> {
    crossings(g, &t.x, &t.y, MAX_STEP).iter()
        .map(|c| (c.of(&t.distance), c.lateral))
        .filter(|&(d, _)| d > after && (d - expected).abs() <= reach)
        .min_by(|a, b| (a.0 - expected).abs().total_cmp(&(b.0 - expected).abs()))
}

/// A linha média: a cada metro da semente, o gate dali vai para a média lateral das voltas que o
/// cruzam; repetido `passes` vezes. O tempo é o da semente.
pub fn average(laps: &[Trace], seed: &Trace, half_width: f64, passes: u32) -> Trace {
    let mut line = seed.clone();
    for _ in 0..passes {
        let l = length(&line);
        let mut pts = Vec::new();
        let mut stations: Vec<f64> = (0..=(l / STEP) as usize).map(|k| k as f64 * STEP).collect();
        stations.push(l);
        for s in stations {
            if let Some(g) = Gate::on(&line, s, half_width) {
                let found: Vec<f64> = laps.iter()
                    .filter_map(|t| nearest(&g, t, s * length(t) / l, REACH * l, f64::NEG_INFINITY))
                    .map(|c| c.1)
                    .collect();
                let m = if found.is_empty() { 0.0 } else { found.iter().sum::<f64>() / found.len() as f64 };
                pts.push((time_at(&line, s), g.x - m * g.dy, g.y + m * g.dx));
            }
        }
        match trace::resample(line.lap.clone(), &pts) {
            Some(t) => line = t,
            None => break,
        }
    }
    line
}

/// `Codec.Analysis`: GPS da sessão, origem, todas as voltas, números com traçado e os traçados
/// das voltas não excluídas.
pub struct Analysis {
    pub gps: Gps,
    pub origin: Option<(f64, f64)>,
    pub laps: Vec<Lap>,
    pub numbers: Vec<i64>,
    pub traces: Vec<Trace>,
}

/// A média das voltas cronometradas de comprimento parecido com o da semente.
pub fn average_session(a: &Analysis, seed: &Trace) -> Option<Trace> {
    let l = length(seed);
    if seed.x.len() < 2 || l <= 0.0 {
        return None;
    }
    let laps: Vec<Trace> = a.traces.iter()
        .filter(|t| t.lap.kind == LapKind::Timed && (length(t) - l).abs() <= (1.0 - trace::SHORT_LAP) * l)
        .cloned()
        .collect();
    Some(average(&laps, seed, LINE_HALF_WIDTH, LINE_PASSES))
}

/// Instantes da sessão em que o GPS, na origem e com o deslocamento, cruza o gate.
pub fn crossing_times(g: &Gps, origin: (f64, f64), gate: &Gate, shift: Shift) -> Vec<f64> {
    let (xs, ys) = trace::project(g, origin, shift);
    crossings(gate, &xs, &ys, MAX_STEP).iter().map(|c| c.of(&g.t)).collect()
}

/// O instante mais perto de t dentro da janela, ou o próprio t.
fn snap(times: &[f64], t: f64, window: f64) -> f64 {
    times.iter().copied()
        .filter(|x| (x - t).abs() <= window)
        .min_by(|a, b| (a - t).abs().total_cmp(&(b - t).abs()))
        .unwrap_or(t)
}

/// Cada volta do cronômetro com início e fim levados ao cruzamento mais perto, dentro da janela.
pub fn cut_at(laps: &[Lap], times: &[f64], window: f64) -> Vec<Lap> {
    laps.iter().map(|l| {
        let (s, e) = (snap(times, l.start, window), snap(times, l.end, window));
        if e > s { Lap { start: s, end: e, ..l.clone() } } else { l.clone() }
    }).collect()
}

/// Corta cada volta no gate com o seu deslocamento: o próprio da volta, se houver, ou o geral.
pub fn cut_session(a: &Analysis, gate: &Gate, shift: Shift, own: &[(i64, Shift)]) -> Vec<Lap> {
    let o = match a.origin {
        Some(o) => o,
        None => return a.laps.clone(),
    };
    let general = crossing_times(&a.gps, o, gate, shift);
    a.laps.iter().map(|l| {
        let times = match own.iter().find(|p| p.0 == l.number) {
            Some(&(_, s)) => crossing_times(&a.gps, o, gate, s),
            None => general.clone(),
        };
        cut_at(std::slice::from_ref(l), &times, CUT_WINDOW).remove(0)
    }).collect()
}

/// Linear pelos nós (x, y), seguindo além das pontas com a inclinação dada.
fn through(k: &[(f64, f64)], x: f64, slope: f64) -> f64 {
    if k.is_empty() {
        return x * slope;
    }
    let i = k.partition_point(|p| p.0 < x);
    if i == 0 || i == k.len() {
        let p = k[if i == 0 { 0 } else { i - 1 }];
        return p.1 + (x - p.0) * slope;
    }
    let (a, b) = (k[i - 1], k[i]);
    if b.0 > a.0 { a.1 + (x - a.0) * (b.1 - a.1) / (b.0 - a.0) } else { b.1 }
}

pub struct Aligner {
    pub line: Trace,
    pub gates: Vec<Gate>,
    pub apexes: Vec<f64>,
}

pub struct Issue(pub u8, pub String);

impl Aligner {
    /// Gates a cada `spacing` metros do eixo, o primeiro na chegada, e os ápices das curvas dele.
    pub fn new(line: Trace, spacing: f64, half_width: f64) -> Aligner {
        let l = length(&line);
        let mut gates = Vec::new();
        let mut s = 0.0;
        while s < l - spacing / 2.0 {
            gates.extend(Gate::on(&line, s, half_width));
            s += spacing;
        }
        let apexes = trace::corners(&line).iter().map(|c| c.apex).collect();
        Aligner { line, gates, apexes }
    }

    fn ratio(&self, t: &Trace) -> f64 {
        let l = length(&self.line);
        if l > 0.0 { length(t) / l } else { 1.0 }
    }

    /// (distância na volta, estação no eixo) em cada gate depois da chegada que a volta cruza,
    /// sempre para a frente.
    pub fn knots(&self, t: &Trace) -> Vec<(f64, f64)> {
        let (r, reach) = (self.ratio(t), REACH * length(&self.line));
        let mut out: Vec<(f64, f64)> = Vec::new();
        for g in self.gates.iter().filter(|g| g.station > 0.0) {
            if out.last().map_or(false, |p| g.station <= p.1) {
                continue;
            }
            let after = out.last().map_or(f64::NEG_INFINITY, |p| p.0);
            if let Some((d, _)) = nearest(g, t, g.station * r, reach, after) {
                out.push((d, g.station));
            }
        }
        out
    }

    pub fn stations(&self, t: &Trace) -> Vec<f64> {
        let (k, r) = (self.knots(t), self.ratio(t));
        t.distance.iter().map(|&d| through(&k, d, 1.0 / r)).collect()
    }

    /// A distância da volta em que ela passa pela estação s.
    fn distance_at(&self, k: &[(f64, f64)], t: &Trace, s: f64) -> f64 {
        let back: Vec<(f64, f64)> = k.iter().map(|&(d, s)| (s, d)).collect();
        through(&back, s, self.ratio(t)).clamp(0.0, length(t))
    }

    /// A distância na referência em cada ponto da volta, pela mesma estação; nunca decresce.
    pub fn reference(&self, t: &Trace, r: &Trace) -> Vec<f64> {
        let kr = self.knots(r);
        let mut last = 0.0f64;
        self.stations(t).iter().map(|&s| {
            last = last.max(self.distance_at(&kr, r, s));
            last
        }).collect()
    }

    pub fn delta(&self, t: &Trace, r: &Trace) -> Vec<f64> {
        self.reference(t, r).iter().zip(&t.time).map(|(&d, &s)| s - time_at(r, d)).collect()
    }

    pub fn follows(&self, t: &Trace) -> bool {
        let gates = self.gates.iter().filter(|g| g.station > 0.0).count();
        gates > 0 && self.knots(t).len() as f64 >= FOLLOW_SHARE * gates as f64
    }

    /// Onde cada setor começa na volta: 0 e depois o fim de cada setor menos o último.
    pub fn cuts(&self, t: &Trace, ends: &[f64]) -> Option<Vec<f64>> {
        if ends.is_empty() || !self.follows(t) {
            return None;
        }
        let k = self.knots(t);
        let mut out = vec![0.0];
        for &e in &ends[..ends.len() - 1] {
            let d = self.distance_at(&k, t, e).max(out[out.len() - 1]);
            out.push(d);
        }
        Some(out)
    }

    /// Tempo entre os cortes de cada setor, o último até o fim da volta.
    pub fn sector_times(&self, t: &Trace, ends: &[f64]) -> Option<Vec<f64>> {
        let mut b = self.cuts(t, ends)?;
        b.push(length(t));
        Some(b.windows(2).map(|w| time_at(t, w[1]) - time_at(t, w[0])).collect())
    }

    /// A translação que põe as voltas da sessão sobre o eixo: primeiro a média do deslocamento
    /// das voltas cronometradas inteiras, ponto a ponto na mesma fração da volta (numa volta
    /// fechada um início fora do lugar se anula); depois cada ponto vai ao ponto mais perto do
    /// eixo, pela média, algumas vezes.
    pub fn shift_for(&self, a: &Analysis) -> Shift {
        let (lx, ly) = (&self.line.x, &self.line.y);
        let l = length(&self.line);
        let whole: Vec<Shift> = a.traces.iter()
            .filter(|t| t.lap.kind == LapKind::Timed && (length(t) - l).abs() <= (1.0 - trace::SHORT_LAP) * l)
            .map(|t| trace::offset(t, &self.line))
            .collect();
        let n = whole.len().max(1) as f64;
        let mut sh = whole.iter().fold((0.0, 0.0), |s, o| (s.0 + o.0 / n, s.1 + o.1 / n));
        for _ in 0..SHIFT_PASSES {
            let (mut sx, mut sy, mut n) = (0.0, 0.0, 0usize);
            for t in &a.traces {
                for i in (0..t.x.len().min(t.y.len())).step_by(SHIFT_STRIDE) {
                    let (px, py) = (t.x[i] + sh.0, t.y[i] + sh.1);
                    let mut best = (f64::INFINITY, 0.0, 0.0);
                    for j in 0..lx.len().min(ly.len()).saturating_sub(1) {
                        let (ex, ey) = (lx[j + 1] - lx[j], ly[j + 1] - ly[j]);
                        let e2 = ex * ex + ey * ey;
                        let u = if e2 > 0.0 { (((px - lx[j]) * ex + (py - ly[j]) * ey) / e2).clamp(0.0, 1.0) } else { 0.0 };
                        let (qx, qy) = (lx[j] + ex * u, ly[j] + ey * u);
                        let d = (qx - px).hypot(qy - py);
                        if d < best.0 {
                            best = (d, qx - px, qy - py);
                        }
                    }
                    if best.0 <= SHIFT_REACH {
                        sx += best.1;
                        sy += best.2;
                        n += 1;
                    }
                }
            }
            if n == 0 {
                break;
            }
            sh = (sh.0 + sx / n as f64, sh.1 + sy / n as f64);
        }
        sh
    }

    /// As voltas com traçado, deslocadas e recortadas na chegada do eixo.
    pub fn aligned_laps(&self, a: &Analysis, shift: Shift) -> Vec<Trace> {
        let o = match a.origin {
            Some(o) => o,
            None => return Vec::new(),
        };
        let laps: Vec<Lap> = a.laps.iter().filter(|l| a.numbers.contains(&l.number)).cloned().collect();
        let laps = match self.gates.iter().find(|g| g.station == 0.0) {
            Some(f) => cut_at(&laps, &crossing_times(&a.gps, o, f, shift), CUT_WINDOW),
            None => laps,
        };
        let (xs, ys) = trace::project(&a.gps, o, shift);
        laps.iter().filter_map(|l| trace::make(l, &a.gps.t, &xs, &ys)).collect()
    }

    /// O que pode tornar o delta errado: a volta fora do eixo, o fim do delta longe da diferença
    /// esperada dos tempos, buracos no GPS cru.
    pub fn check(&self, t: &Trace, r: &Trace, expected: Option<f64>, gps: Option<&Gps>, ref_gps: Option<&Gps>) -> Vec<Issue> {
        let mut out = Vec::new();
        for (x, whose) in [(t, "a volta"), (r, "a referência")] {
            if !self.follows(x) {
                out.push(Issue(2, format!("{} não acompanha o traçado da pista", whose)));
            }
        }
        if let (Some(e), Some(&end)) = (expected, self.delta(t, r).last()) {
            let off = (end - e).abs();
            if off > DELTA_TOLERANCE {
                let level = if off > DELTA_WRONG { 2 } else { 1 };
                out.push(Issue(level, format!("o delta termina a {:.2} s da diferença entre os tempos das voltas", off)));
            }
        }
        for (g, whose) in [(gps, "nesta volta"), (ref_gps, "na referência")] {
            let gap = g.map_or(0.0, |g| g.t.windows(2).map(|w| w[1] - w[0]).fold(0.0, f64::max));
            if gap > GPS_GAP {
                out.push(Issue(1, format!("o GPS ficou {:.1} s sem posição {}", gap, whose)));
            }
        }
        out
    }
}

