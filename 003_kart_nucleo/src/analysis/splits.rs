//! Parciais (`SplitReport`) e os canais do catálogo lidos contra a referência
//! (`ChannelCatalog.Difference` e `SectorDelta`).

use super::trace::lower_bound;

pub struct SplitLap {
    pub number: i64,
    pub time: f64,
    pub splits: Option<Vec<f64>>,
    pub ignored: bool,
}

impl SplitLap {
    /// `SplitReport.Lap.Counts`: completa e sem corte manual.
    fn counts(&self) -> Option<&[f64]> {
        if self.ignored { None } else { self.splits.as_deref() }
    }
}

/// (índices das voltas que contam, índice da mais rápida, melhor tempo de cada setor); nada se
/// nenhuma volta conta.
pub fn report(laps: &[SplitLap]) -> Option<(Vec<usize>, usize, Vec<f64>)> {
    let idx: Vec<usize> = (0..laps.len()).filter(|&i| laps[i].counts().is_some()).collect();
    let best = *idx.iter().min_by(|&&a, &&b| laps[a].time.total_cmp(&laps[b].time))?;
    let n = idx.iter().filter_map(|&i| laps[i].counts()).map(|s| s.len()).max().unwrap_or(0);
    let sectors = (0..n).map(|k| {
        idx.iter().filter_map(|&i| laps[i].counts()?.get(k).copied()).fold(f64::INFINITY, f64::min)
    }).collect();
    Some((idx, best, sectors))
}

/// A volta mais rápida de fato andada: a volta inteira de cada uma, ou do setor k de uma volta
/// até o mesmo ponto da volta seguinte. (número da volta, setor, parciais em ordem)
pub fn rolling(laps: &[SplitLap]) -> (i64, i64, Vec<f64>) {
    let mut best: Option<(i64, i64, Vec<f64>)> = None;
    let mut take = |n: i64, k: usize, v: Vec<f64>| {
        if best.as_ref().map_or(true, |b| v.iter().sum::<f64>() < b.2.iter().sum::<f64>()) {
            best = Some((n, k as i64, v));
        }
    };
    for (i, l) in laps.iter().enumerate() {
        let a = match l.counts() {
            Some(a) => a,
            None => continue,
        };
        take(l.number, 0, a.to_vec());
        let b = match laps.get(i + 1).filter(|m| m.number == l.number + 1).and_then(|m| m.counts()) {
            Some(b) => b,
            None => continue,
        };
        if b.len() != a.len() {
            continue;
        }
        for k in 1..a.len() {
            take(l.number, k, a[k..].iter().chain(&b[..k]).copied().collect());
        }
    }
    best.unwrap_or((0, 0, Vec::new()))
}

fn deviation_of(v: &[f64]) -> f64 {
    if v.len() < 2 {
        return 0.0;
    }
    let m = v.iter().sum::<f64>() / v.len() as f64;
    (v.iter().map(|x| (x - m) * (x - m)).sum::<f64>() / (v.len() - 1) as f64).sqrt()
}

/// Desvio padrão (amostral) de cada setor e do tempo de volta das voltas que contam; nada com
/// menos de duas.
pub fn deviation(laps: &[SplitLap]) -> Option<(Vec<f64>, f64)> {
    let c: Vec<(&SplitLap, &[f64])> = laps.iter().filter_map(|l| Some((l, l.counts()?))).collect();
    if c.len() < 2 {
        return None;
    }
    let n = c.iter().map(|p| p.1.len()).max().unwrap_or(0);
    let inside = (0..n).map(|k| deviation_of(&c.iter().filter_map(|p| p.1.get(k).copied()).collect::<Vec<_>>())).collect();
    Some((inside, deviation_of(&c.iter().map(|p| p.0.time).collect::<Vec<_>>())))
}

/// O valor de `v` na distância x de `at`, linear entre vizinhos; nada fora da faixa ou junto de
/// um nulo.
fn value_at(v: &[Option<f64>], at: &[f64], x: f64) -> Option<f64> {
    let n = v.len().min(at.len());
    if n == 0 || x < at[0] || x > at[n - 1] {
        return None;
    }
    let j = lower_bound(&at[..n], x).min(n - 1);
    if at[j] == x || j == 0 {
        return v[j];
    }
    let (a, b) = (v[j - 1]?, v[j]?);
    let span = at[j] - at[j - 1];
    Some(if span > 0.0 { a + (b - a) * (x - at[j - 1]) / span } else { b })
}

/// Este valor menos o da referência no mesmo ponto da pista.
pub fn difference(values: &[Option<f64>], along: &[f64], reference: &[Option<f64>], distance: &[f64]) -> Vec<Option<f64>> {
    values.iter().enumerate().map(|(i, v)| Some(v.as_ref()? - value_at(reference, distance, *along.get(i)?)?)).collect()
}

/// O delta zerado no começo de cada pedaço de setor: o tempo ganho ou perdido dentro dele.
pub fn sector_delta(delta: &[Option<f64>], along: &[f64], sectors: &[Vec<(f64, f64)>]) -> Vec<Option<f64>> {
    let n = delta.len().min(along.len());
    (0..n).map(|i| {
        let a = along[i];
        let &(from, _) = sectors.iter().flatten().find(|p| p.0 <= a && a <= p.1)?;
        let j = lower_bound(&along[..n], from).min(n - 1);
        Some(delta[i]? - delta[j]?)
    }).collect()
}
