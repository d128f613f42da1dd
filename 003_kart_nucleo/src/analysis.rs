//! Telemetria das voltas (ops 20–46, 61, 62, 65–67): traçados, delta, curvas, melhor volta, gates,
//! linha média, corte das voltas, alinhador, setores e parciais. Os codecs Gate, Aligner,
//! Analysis, Corners e SplitLaps de `Nucleo/Codec.cs` ficam aqui.

mod align;
mod splits;
pub(crate) mod trace;

use crate::codec::{self, Trace};
use crate::wire::{Fault, Reader, Res, Writer};
use align::{Aligner, Analysis, Gate, Shift};

fn gate(r: &mut Reader) -> Res<Gate> {
    Ok(Gate { x: r.f64()?, y: r.f64()?, dx: r.f64()?, dy: r.f64()?, half_width: r.f64()?, station: r.f64()? })
}

fn write_gate(w: &mut Writer, g: &Gate) {
    for v in [g.x, g.y, g.dx, g.dy, g.half_width, g.station] {
        w.f64(v);
    }
}

fn shift(r: &mut Reader) -> Res<Shift> {
    Ok((r.f64()?, r.f64()?))
}

/// A origem viaja como um GPS de uma amostra.
fn origin(r: &mut Reader) -> Res<(f64, f64)> {
    let g = codec::read_gps(r)?;
    match (g.lat.first(), g.lon.first()) {
        (Some(&la), Some(&lo)) => Ok((la, lo)),
        _ => Err(Fault::malformed()),
    }
}

fn aligner(r: &mut Reader) -> Res<Aligner> {
    Ok(Aligner { line: codec::read_trace(r)?, gates: r.list(gate)?, apexes: r.f64s()? })
}

fn analysis(r: &mut Reader) -> Res<Analysis> {
    let gps = codec::read_gps(r)?;
    let origin = if r.bool()? { Some(origin(r)?) } else { None };
    Ok(Analysis { gps, origin, laps: codec::read_laps(r)?, numbers: r.list(|r| r.i64())?, traces: codec::read_traces(r)? })
}

fn opt_gps(r: &mut Reader) -> Res<Option<codec::Gps>> {
    Ok(if r.bool()? { Some(codec::read_gps(r)?) } else { None })
}

fn split_laps(r: &mut Reader) -> Res<Vec<splits::SplitLap>> {
    r.list(|r| {
        Ok(splits::SplitLap {
            number: r.i64()?,
            time: r.f64()?,
            splits: if r.bool()? { Some(r.f64s()?) } else { None },
            ignored: r.bool()?,
        })
    })
}

fn opt_trace(w: &mut Writer, t: Option<&Trace>) {
    w.bool(t.is_some());
    if let Some(t) = t {
        codec::write_trace(w, t);
    }
}

fn opt_f64s(w: &mut Writer, v: Option<Vec<f64>>) {
    w.bool(v.is_some());
    if let Some(v) = v {
        w.f64s(&v);
    }
}

fn two(r: &mut Reader) -> Res<(Trace, Trace)> {
    Ok((codec::read_trace(r)?, codec::read_trace(r)?))
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        20 => {
            let g = codec::read_gps(r)?;
            let (o, sh, laps) = (origin(r)?, shift(r)?, codec::read_laps(r)?);
            let (xs, ys) = trace::project(&g, o, sh);
            w.count(laps.len());
            for l in &laps {
                opt_trace(w, trace::make(l, &g.t, &xs, &ys).as_ref());
            }
        }
        21 => {
            let (t, re) = two(r)?;
            w.f64s(&trace::reference_distances(&t, &re));
        }
        22 => {
            let (t, re) = two(r)?;
            w.f64s(&trace::delta(&t, &re));
        }
        23 => {
            let (t, re) = two(r)?;
            let (dx, dy) = trace::offset(&t, &re);
            w.f64(dx);
            w.f64(dy);
        }
        24 => {
            let cs = trace::corners(&codec::read_trace(r)?);
            w.count(cs.len());
            for (i, c) in cs.iter().enumerate() {
                w.i64(i as i64 + 1);
                w.f64(c.start);
                w.f64(c.apex);
                w.f64(c.end);
                w.bool(c.left);
            }
        }
        25 => {
            let (laps, lengths) = (codec::read_laps(r)?, r.f64s()?);
            if laps.len() != lengths.len() {
                return Err(Fault::malformed());
            }
            w.opt_i64(trace::best(&laps, &lengths).map(|i| i as i64));
        }
        30 => {
            let (g, xs, ys, max) = (gate(r)?, r.f64s()?, r.f64s()?, r.f64()?);
            let s = align::travelled(&xs, &ys);
            w.f64s(&align::crossings(&g, &xs, &ys, max).iter().map(|c| c.of(&s)).collect::<Vec<_>>());
        }
        31 => {
            let (laps, seed, hw, passes) = (codec::read_traces(r)?, codec::read_trace(r)?, r.f64()?, r.u32()?);
            codec::write_trace(w, &align::average(&laps, &seed, hw, passes));
        }
        32 => {
            let (a, seed) = (analysis(r)?, codec::read_trace(r)?);
            opt_trace(w, align::average_session(&a, &seed).as_ref());
        }
        33 => {
            let g = codec::read_gps(r)?;
            let (o, gt, sh) = (origin(r)?, gate(r)?, shift(r)?);
            w.f64s(&align::crossing_times(&g, o, &gt, sh));
        }
        34 => {
            let (laps, times, window) = (codec::read_laps(r)?, r.f64s()?, r.f64()?);
            codec::write_laps(w, &align::cut_at(&laps, &times, window));
        }
        35 => {
            let (a, g, sh) = (analysis(r)?, gate(r)?, shift(r)?);
            let own = r.list(|r| Ok((r.i64()?, shift(r)?)))?;
            codec::write_laps(w, &align::cut_session(&a, &g, sh, &own));
        }
        36 => {
            let (line, spacing, hw) = (codec::read_trace(r)?, r.f64()?, r.f64()?);
            if !(spacing > 0.0) {
                return Err(Fault::malformed());
            }
            let a = Aligner::new(line, spacing, hw);
            w.count(a.gates.len());
            a.gates.iter().for_each(|g| write_gate(w, g));
            w.f64s(&a.apexes);
        }
        37 => {
            let (a, t) = (aligner(r)?, codec::read_trace(r)?);
            let k = a.knots(&t);
            w.f64s(&k.iter().map(|p| p.0).collect::<Vec<_>>());
            w.f64s(&k.iter().map(|p| p.1).collect::<Vec<_>>());
        }
        38 => {
            let (a, t) = (aligner(r)?, codec::read_trace(r)?);
            w.f64s(&a.stations(&t));
        }
        39 | 40 => {
            let (a, (t, re)) = (aligner(r)?, two(r)?);
            w.f64s(&if op == 39 { a.reference(&t, &re) } else { a.delta(&t, &re) });
        }
        41 => {
            let (a, t) = (aligner(r)?, codec::read_trace(r)?);
            w.bool(a.follows(&t));
        }
        42 | 43 => {
            let (a, t, ends) = (aligner(r)?, codec::read_trace(r)?, r.f64s()?);
            opt_f64s(w, if op == 42 { a.cuts(&t, &ends) } else { a.sector_times(&t, &ends) });
        }
        44 => {
            let (a, d) = (aligner(r)?, analysis(r)?);
            let (dx, dy) = a.shift_for(&d);
            w.f64(dx);
            w.f64(dy);
        }
        45 => {
            let (a, d, sh) = (aligner(r)?, analysis(r)?, shift(r)?);
            codec::write_traces(w, &a.aligned_laps(&d, sh));
        }
        46 => {
            let (a, (t, re), expected) = (aligner(r)?, two(r)?, r.opt_f64()?);
            let (g, rg) = (opt_gps(r)?, opt_gps(r)?);
            let issues = a.check(&t, &re, expected, g.as_ref(), rg.as_ref());
            w.count(issues.len());
            for i in &issues {
                w.u8(i.0);
                w.str(&i.1);
            }
        }
        61 => {
            let (v, along, re, dist) = (r.opt_f64s()?, r.f64s()?, r.opt_f64s()?, r.f64s()?);
            w.opt_f64s(&splits::difference(&v, &along, &re, &dist));
        }
        62 => {
            let (delta, along) = (r.opt_f64s()?, r.f64s()?);
            let sectors = r.list(|r| r.list(|r| Ok((r.f64()?, r.f64()?))))?;
            w.opt_f64s(&splits::sector_delta(&delta, &along, &sectors));
        }
        65 => match splits::report(&split_laps(r)?) {
            Some((laps, best, sectors)) => {
                w.bool(true);
                w.count(laps.len());
                laps.iter().for_each(|&i| w.i64(i as i64));
                w.i64(best as i64);
                w.f64s(&sectors);
            }
            None => w.bool(false),
        },
        66 => {
            let (lap, sector, v) = splits::rolling(&split_laps(r)?);
            w.i64(lap);
            w.i64(sector);
            w.f64s(&v);
        }
        67 => match splits::deviation(&split_laps(r)?) {
            Some((inside, score)) => {
                w.bool(true);
                w.f64s(&inside);
                w.f64(score);
            }
            None => w.bool(false),
        },
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}
